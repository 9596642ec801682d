/*
 * Contract for the transport to GO devices. Scanning fills ScannedDevices, and a scanned device is
 * connected by reference and tracked per hand by chirality. Punches, punch updates and per-hand
 * battery levels arrive as observable streams. A firmware update takes a target device, an int
 * progress reporter and a cancellation token.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Galnovik.Services.HeadUnit.Data;
using Galnovik.Services.HeadUnit.Firmware;

namespace Galnovik.Services.HeadUnit {
    public interface IGOTransport {
        int Connected { get; }
        ObservableCollection<IGalnovikGO> ScannedDevices { get; }
        IObservable<bool> OnConnected(char chirality);
        IGalnovikGO ConnectedLeft { get; }
        IGalnovikGO ConnectedRight { get; }

        void StartScan();
        void StopScan();
        void Connect(IGalnovikGO target);
        void Disconnect(char chirality);

        IObservable<GOPunch> NoteStream { get; }
        IObservable<GOPunch> NoteUpdateStream { get; }

        IObservable<int> OnBatteryLeft { get; }
        IObservable<int> OnBatteryRight { get; }

        DeviceFirmwareVersion ServerVersion { get; }
        Task<DeviceResponse> UpdateFirmware(IGalnovikGO target, IProgress<int> progress, CancellationToken cancellation, bool hitServer = true);
    }
}
