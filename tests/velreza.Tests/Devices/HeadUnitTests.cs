/*
 * Tests the app's head-unit transport on the simulated head unit: pairing by pad, the unit's
 * serial and firmware version, a four-note track uploaded and played against a stopwatch, and a
 * firmware update from the server. All tests share the static Phone service, so Pair disconnects
 * before each test and Dispose disconnects after it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galnovik.Services;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.HeadUnit.Data;
using Plugin.BluetoothLE.Simulated;
using Xunit;

namespace velreza.Tests.Devices
{
    /// <summary>
    /// The app's head-unit transport on the simulated head unit the phone's adapter finds; the
    /// firmware comes from the replacement server.
    /// </summary>
    [Collection("Backend")]
    public class HeadUnitTests : IDisposable
    {
        static readonly BluetoothService Phone = new BluetoothService { permissionService = new GrantedPermissions() };

        /// <summary>Each test leaves the unit free for the next (the app's tests pair it through DeviceSelect).</summary>
        public void Dispose() => Phone.HeadUnitTransport.Disconnect();

        /// <summary>Pairs as DeviceSelect does: the unit whose punched pad is pad (255: any), then its setup.</summary>
        static async Task<IHeadUnitTransport> Pair(int pad)
        {
            var headUnit = Phone.HeadUnitTransport;
            headUnit.Disconnect();
            // The transport takes the adapter on a background task.
            await Task.Delay(300);
            // FindGalnovikDevice gives up when this 20 s token cancels. Its state must be Success,
            // and the unit's Info stream must first yield true within 10 s.
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var found = await headUnit.FindGalnovikDevice(pad, cancel.Token, new HeadUnitValues());
            Assert.Equal(DeviceResponse.States.Success, found.State);
            Assert.True(await found.Info.FirstAsync().Timeout(TimeSpan.FromSeconds(10)));
            return headUnit;
        }

        [Fact]
        public async Task PairsTheUnitThatPunchedTheShownPad_WithItsSerialAndCurrentFirmware()
        {
            var headUnit = await Pair(4);

            Assert.Equal(SimulatedDevices.HeadUnit.SerialNumber, headUnit.LastConnectedSerialNumber);
            Assert.Equal("2.9.8", (await headUnit.GetLocalVersion()).Info.ToString());
            Assert.False((await headUnit.NeedsFirmwareUpdate()).Info);
        }

        [Fact]
        public async Task UploadsATrack_AndGetsAPunchForEachNoteAtItsTime()
        {
            var headUnit = await Pair(255);
            // Four notes 300 ms apart from 1000 ms, each on a different pad with rising force, so
            // the reply's order, pads and forces can be matched to them one by one.
            var notes = new List<Note> { new Note(0, 1000, Pad.Top, false, 40), new Note(1, 1300, Pad.TopLeft, false, 50), new Note(2, 1600, Pad.Duck, false, 60), new Note(3, 1900, Pad.BottomRight, false, 70) };
            var loaded = 0;

            // Progress reports arrive through a callback and may come after UploadTrack returns,
            // so the loop waits up to 50 × 100 ms for NotesLoaded to reach four.
            await headUnit.UploadTrack(notes, new Progress<LoadProgress>(x => loaded = x.NotesLoaded), CancellationToken.None);
            for (var i = 0; i < 50 && loaded < notes.Count; i++) await Task.Delay(100);
            Assert.Equal(notes.Count, loaded);
            var clock = Stopwatch.StartNew();
            // The callback gives the transport the milliseconds elapsed on a stopwatch started
            // just before play. Each returned punch's TimeMS is compared with its note's time on
            // that scale.
            var play = await headUnit.StartPunchTrack(() => (uint)clock.ElapsedMilliseconds);
            var punches = await ((IObservable<Note>)play.Info).Take(notes.Count).ToList().Timeout(TimeSpan.FromSeconds(10));
            await headUnit.Idle();

            Assert.Equal(new ushort[] { 0, 1, 2, 3 }, punches.Select(x => x.Index));
            Assert.Equal(notes.Select(x => (x.Pad, x.Force)), punches.Select(x => (x.Pad, x.Force)));
            Assert.All(punches, x => Assert.True(x.DidPunch && x.SawGreen));
            // Each punch may land from 100 ms before to 250 ms after its note. For example, for
            // the note at 1300 ms, a TimeMS from 1200 to 1550 passes.
            Assert.All(punches.Zip(notes), x => Assert.InRange(x.First.TimeMS - (int)x.Second.TimeMS, -100, 250));
        }

        [Fact]
        public async Task UpdatesAnOlderUnitWithTheServersFirmware_ThenItRunsTheNewVersion()
        {
            // Setting the simulated unit to 2.9.5 before pairing makes it older than the server's
            // firmware. Pairing again after the update reads 2.9.8.
            SimulatedDevices.HeadUnit.FirmwareVersion = new Version(2, 9, 5);
            var headUnit = await Pair(255);
            Assert.True((await headUnit.NeedsFirmwareUpdate()).Info);

            var update = await headUnit.UpdateFirmware(new Progress<int>(), CancellationToken.None);

            Assert.Equal(DeviceResponse.States.Success, update.State);
            headUnit = await Pair(255);
            Assert.Equal("2.9.8", (await headUnit.GetLocalVersion()).Info.ToString());
        }
    }

    /// <summary>The phone's permissions, granted.</summary>
    class GrantedPermissions : IPermissionService
    {
        public Task EnsureBluetoothPermissions() => Task.CompletedTask;
        public Task EnsureStoragePermissions() => Task.CompletedTask;
        public void LinkToWifi() { }
    }
}
