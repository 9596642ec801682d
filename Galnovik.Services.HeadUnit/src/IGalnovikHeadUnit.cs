/*
 * Defines the head unit contract and the puck colors it can show. Every operation returns a
 * DeviceResponse carrying a state and, where typed, a result such as a firmware version or a
 * NoteCollection. Game modes take a callback returning the current gameplay time as a uint. The
 * menu takes puck colors, and track upload reports progress as loaded and total note counts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galnovik.Services.HeadUnit.Data;
using Galnovik.Services.HeadUnit.Firmware;

namespace Galnovik.Services.HeadUnit
{
    public enum PuckColor {
        Off,
        GalnovikGreen,
        GalnovikOrange,
        GalnovikBlue,
        Green,
        Red,
        Blue,
        White,
        Black,
        Yellow,
        /// <summary>
        /// Warmup is an alias, so it equals GalnovikOrange and the two cannot be told apart at run
        /// time.
        /// </summary>
        Warmup = GalnovikOrange
    }

    public interface IGalnovikHeadUnit {
        event EventHandler OnDisconnectEvent;
        event EventHandler<Exception> OnConnectionFailed;
        void Disconnect();

        Task<DeviceResponse<DeviceFirmwareVersion>> GetServerVersion();
        Task<DeviceResponse<DeviceFirmwareVersion>> GetLocalVersion();
        Task<DeviceResponse<bool>> NeedsFirmwareUpdate();
        Task<DeviceResponse> UpdateFirmware(IProgress<int> progress, CancellationToken cancellation, bool hitServer = true);

        Task<DeviceResponse> SetForceThresholds(int[] thresholds);
        Task<DeviceResponse<NoteCollection>> StartPunchTrack(Func<uint> getGameplayMS);
        Task<DeviceResponse<NoteCollection>> StartFreestyle(Func<uint> getGameplayMS);
        Task<DeviceResponse<NoteCollection>> StartMenu(params PuckColor[] colors);
        Task<DeviceResponse> Idle();
        Task<DeviceResponse<NoteCollection>> UploadTrack(IList<Note> data, IProgress<LoadProgress> uploadProgress, CancellationToken cancellation = default, int difficulty = 0);
    }
}
