/*
 * Tests the app's GO transport on simulated left and right trackers. ConnectBoth scans and
 * connects each hand in turn; the tests then check the version, the battery and one punch from
 * each hand, and a firmware update of an older left tracker. The static Phone service and the
 * simulated devices carry over between tests, so ConnectBoth first disconnects both hands.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.HeadUnit.Data;
using Plugin.BluetoothLE.Simulated;
using Xunit;

namespace velreza.Tests.Devices
{
    /// <summary>
    /// The app's GO transport on the simulated left and right trackers the phone's adapter finds;
    /// the firmware comes from the replacement server.
    /// </summary>
    [Collection("Backend")]
    public class GOTests
    {
        /// <summary>
        /// Being static, one service and its GO transport serve every test in the class.
        /// </summary>
        static readonly BluetoothService Phone = new BluetoothService { permissionService = new GrantedPermissions() };

        /// <summary>Connects left then right as GOConnect does: scan, connect the hand, take it off the list.</summary>
        static async Task<IGOTransport> ConnectBoth()
        {
            var go = Phone.GOTransport;
            // Both hands are dropped and the scan list is cleared first, so trackers that an
            // earlier call connected or listed are found afresh.
            go.Disconnect('L');
            go.Disconnect('R');
            go.ScannedDevices.Clear();
            go.StartScan();
            foreach (var hand in new[] { 'L', 'R' })
            {
                IGalnovikGO tracker = null;
                // Polls every 100 ms for up to 100 tries, about 10 s, for this hand's tracker,
                // passing over one in DFU mode.
                for (var i = 0; i < 100 && tracker == null; i++)
                {
                    await Task.Delay(100);
                    tracker = go.ScannedDevices.ToArray().FirstOrDefault(x => x.Chirality == hand && !x.DFUMode);
                }
                Assert.NotNull(tracker);
                go.Connect(tracker);
                Assert.True(await go.OnConnected(hand).FirstAsync(x => x).Timeout(TimeSpan.FromSeconds(5)));
                go.ScannedDevices.Remove(tracker);
            }
            go.StopScan();
            return go;
        }

        [Fact]
        public async Task LeftAndRightConnect_ReportBattery_AndEachSendsAPunch()
        {
            var go = await ConnectBoth();
            Assert.Equal("1.7.0", go.ConnectedLeft.ParsedVersion.ToString());
            Assert.Equal(85, await go.OnBatteryRight.FirstAsync(x => x >= 0).Timeout(TimeSpan.FromSeconds(5)));
            // Both streams are subscribed before the punches, so notes raised right after Punch
            // are not missed. Each takes two notes, one per hand.
            var indicated = go.NoteStream.Take(2).ToList().Timeout(TimeSpan.FromSeconds(5)).ToTask();
            var decoded = go.NoteUpdateStream.Take(2).ToList().Timeout(TimeSpan.FromSeconds(5)).ToTask();

            SimulatedDevices.LeftGO.Punch();
            SimulatedDevices.RightGO.Punch();

            Assert.Equal("LR", string.Concat((await indicated).Select(x => x.Chirality).OrderBy(x => x)));
            var punches = await decoded;
            Assert.Equal("LR", string.Concat(punches.Select(x => x.Chirality).OrderBy(x => x)));
            Assert.All(punches, x => Assert.Equal((GOPunch.PunchTypes.Straight, (ushort)180, 12900u), (x.PunchType, x.AttackTimeMS, x.Speed)));
        }

        [Fact]
        public async Task UpdatesAnOlderTrackerThroughItsBootloader_ThenItRunsTheNewVersion()
        {
            // Setting an older version before connecting makes NeedsUpdate true. After the update,
            // a fresh ConnectBoth reads the version the tracker now reports.
            SimulatedDevices.LeftGO.FirmwareVersion = new Version(1, 6, 9);
            var go = await ConnectBoth();
            Assert.True(await go.ConnectedLeft.NeedsUpdate());

            var update = await go.UpdateFirmware(go.ConnectedLeft, new Progress<int>(), CancellationToken.None);

            Assert.Equal(DeviceResponse.States.Success, update.State);
            go = await ConnectBoth();
            Assert.Equal("1.7.0", go.ConnectedLeft.ParsedVersion.ToString());
        }
    }
}
