/*
 * Contract for one GO device: its identity, hand, label and versions, plus events for connection,
 * punches, punch updates and battery level. It also has calls to connect, disconnect, reboot into
 * DFU mode, and upload firmware from an init packet and a firmware data stream with progress.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Galnovik.Services.HeadUnit.Data;
using Galnovik.Services.HeadUnit.Firmware;

namespace Galnovik.Services.HeadUnit {
    public interface IGalnovikGO {
        Guid guid { get; }
        char Chirality { get; }
        int LabelID { get; }
        bool Left { get; }
        bool Right { get; }
        string FirmwareVersion { get; }
        string SoftwareVersion { get; }

        DeviceFirmwareVersion ParsedVersion { get; }
        bool DFUMode { get; }
        Task<bool> NeedsUpdate();

        event EventHandler OnConnectEvent;
        event EventHandler OnDisconnectEvent;
        event EventHandler<Exception> OnConnectionFailed;
        event EventHandler<GOPunch> OnPunchReceived;
        event EventHandler<GOPunch> OnPunchDataUpdate;
        event EventHandler<int> OnReceiveBatteryLevel;
        void ConnectInternal();
        void Disconnect();

        Task RebootInDFU();
        Task UploadFirmware(Stream initPacket, Stream firmwareData, IProgress<int> progress);
    }
}
