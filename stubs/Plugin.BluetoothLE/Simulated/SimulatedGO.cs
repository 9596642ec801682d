// Simulated device, a stand-in: one of the user's GO wrist trackers as the phone's Bluetooth sees it. No
// real tracker: it answers its characteristics plainly (versions, battery, control point), sends a
// punch as two control-point packets when its user punches (Punch), and takes a firmware update: it
// reboots into its DFU bootloader (advertised as "<name>_OTA" at another address), takes the init
// packet and data objects, then restarts on the new firmware and advertises again.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Plugin.BluetoothLE.Simulated
{
    public class SimulatedGO
    {
        /// <summary>
        /// The firmware a tracker runs out of the box and after an update: the server's current one.
        /// </summary>
        public static readonly Version LatestFirmware = new Version(1, 7, 0);

        /// <summary>
        /// The firmware the tracker runs (read at connect); a firmware update sets it to LatestFirmware.
        /// </summary>
        public Version FirmwareVersion { get; set; } = LatestFirmware;

        const int AnswerMs = 20;

        readonly Adapter adapter;
        readonly Device device;
        readonly object gate = new object();
        IScanResult advert;
        GattCharacteristic controlPointNotify;
        byte sequence;
        ushort punchNumber;

        Device bootloader;
        GattCharacteristic dfuControlPoint;
        int objectType, objectsCreated;
        readonly List<byte> initPacket = new List<byte>(), firmware = new List<byte>();

        public SimulatedGO(Adapter adapter, string name, Guid uuid)
        {
            this.adapter = adapter;
            device = new Device(name, uuid);
            device.WhenStatusChanged().Subscribe(status =>
            {
                lock (gate)
                {
                    if (status == ConnectionStatus.Connected)
                        Connected();
                    else if (bootloader == null)
                        advert = SimulatedDevices.Advertise(adapter, advert, Advert(device));
                }
            });
        }

        static Guid Short(ushort uuid) => new Guid($"0000{uuid:X4}-0000-1000-8000-00805F9B34FB");

        static IScanResult Advert(Device device) => new ScanResult(device, new AdvertisementData { LocalName = device.Name });

        /// <summary>
        /// The services of the running firmware: from 1.7.1 the control point has its own UUIDs.
        /// </summary>
        void Connected()
        {
            advert = SimulatedDevices.Advertise(adapter, advert, null);
            bool post171 = FirmwareVersion >= new Version(1, 7, 1);
            var version = Encoding.ASCII.GetBytes(FirmwareVersion.ToString(3));
            var info = new GattService(Short(0x180A));
            info.Add(Short(0x2A26), CharacteristicProperties.Read).Value = version;
            info.Add(Short(0x2A28), CharacteristicProperties.Read).Value = version;
            var battery = new GattService(Short(0x180F));
            battery.Add(Short(0x2A19), CharacteristicProperties.Read).Value = new byte[] { 85 };
            var tracker = new GattService(Short(0xFD00));
            tracker.Add(post171 ? new Guid("F1570010-EEAC-CEDA-173A-001173B04E12") : Short(0xFD09), CharacteristicProperties.Notify);
            controlPointNotify = tracker.Add(post171 ? new Guid("F1570020-EEAC-CEDA-173A-001173B04E12") : Short(0xFD19), CharacteristicProperties.Notify);
            tracker.Add(post171 ? new Guid("F1570021-EEAC-CEDA-173A-001173B04E12") : Short(0xFD1A), CharacteristicProperties.WriteWithoutResponse);
            tracker.Add(Short(0xFD0A), CharacteristicProperties.WriteWithoutResponse).WhenWritten().Subscribe(x =>
            {
                // The last of the three reboot-into-DFU writes (A2 04 50 1A, A2 04 51 1B, A2 04 01 A7).
                if (x.Data.SequenceEqual(new byte[] { 0xA2, 0x04, 0x01, 0xA7 }))
                    Task.Delay(100).ContinueWith(_ => RebootInDfu());
            });
            device.Services.Clear();
            device.Services.AddRange(new IGattService[] { info, battery, tracker });
        }

        /// <summary>
        /// The user punches: a straight, sent as the punch's first packet and its continuation.
        /// </summary>
        public void Punch()
        {
            byte[] first = new byte[20], second = new byte[16];
            lock (gate)
            {
                if (device.Status != ConnectionStatus.Connected)
                    return;
                punchNumber++;
                var now = DateTimeOffset.UtcNow;
                // seq, control, transfer length / app-layer number (BE 3-4), tag 1 = punch, punch number (BE 10),
                // type 3 = straight, attack ms, withdraw ms, acceleration (BE 16-bit each), sum.
                first[0] = sequence++;
                first[1] = 0x80;
                first[3] = (byte)(punchNumber >> 8);
                first[4] = (byte)punchNumber;
                first[5] = 1;
                Put(first, 10, punchNumber, 2);
                first[12] = 3;
                Put(first, 13, 180, 2);
                Put(first, 15, 240, 2);
                Put(first, 17, 3100, 2);
                // seq, control + app layer + version 1, -, speed, distance (BE 24-bit), unix s (BE 32), ms (BE 16), sum.
                second[0] = sequence++;
                second[1] = 0xC1;
                Put(second, 3, 12900, 3);
                Put(second, 6, 420, 3);
                Put(second, 9, now.ToUnixTimeSeconds(), 4);
                Put(second, 13, now.Millisecond, 2);
                first[19] = (byte)first.Take(19).Sum(x => x);
                second[15] = (byte)second.Take(15).Sum(x => x);
            }
            SimulatedDevices.Send(controlPointNotify, 0, first);
            SimulatedDevices.Send(controlPointNotify, AnswerMs, second);
        }

        static void Put(byte[] packet, int at, long value, int count)
        {
            for (int i = 0; i < count; i++)
                packet[at + i] = (byte)(value >> 8 * (count - 1 - i));
        }

        /// <summary>
        /// Drops the connection and advertises as the bootloader, with the secure DFU service.
        /// </summary>
        void RebootInDfu()
        {
            lock (gate)
            {
                // At the tracker's address + 1, so the phone sees a new device.
                bootloader = new Device(device.Name + "_OTA", new Guid(device.Uuid.ToByteArray().Select((b, i) => i == 15 ? (byte)(b + 1) : b).ToArray()));
                var dfu = new GattService(Short(0xFE59));
                dfuControlPoint = dfu.Add(new Guid("8EC90001-F315-4F60-9FB8-838830DAEA50"), CharacteristicProperties.Write | CharacteristicProperties.Notify);
                var dfuPacket = dfu.Add(new Guid("8EC90002-F315-4F60-9FB8-838830DAEA50"), CharacteristicProperties.WriteWithoutResponse);
                bootloader.Services.Add(dfu);
                dfuControlPoint.WhenWritten().Subscribe(x => OnDfuControlPoint(x.Data));
                dfuPacket.WhenWritten().Subscribe(x => { lock (gate) (objectType == 1 ? initPacket : firmware).AddRange(x.Data); });
                initPacket.Clear();
                firmware.Clear();
                var self = bootloader;
                self.WhenStatusChanged().Subscribe(status =>
                {
                    lock (gate)
                    {
                        if (bootloader == self)
                            advert = SimulatedDevices.Advertise(adapter, advert, status == ConnectionStatus.Connected ? null : Advert(self));
                    }
                });
            }
            device.CancelConnection();
        }

        /// <summary>
        /// Select (06 type), create (01 type length), CRC (03) and execute (04), each answered
        /// 60 op 01 …; select and CRC give the offset and CRC-32 of what the object type holds.
        /// </summary>
        void OnDfuControlPoint(byte[] request)
        {
            lock (gate)
            {
                var received = (request[0] == 0x06 ? request[1] : objectType) == 1 ? initPacket : firmware;
                var answer = new List<byte> { 0x60, request[0], 0x01 };
                switch (request[0])
                {
                    case 0x06:
                        answer.AddRange(BitConverter.GetBytes(request[1] == 1 ? 256u : 4096u));
                        answer.AddRange(BitConverter.GetBytes((uint)received.Count));
                        answer.AddRange(BitConverter.GetBytes(Crc32(received)));
                        break;
                    case 0x01:
                        objectType = request[1];
                        objectsCreated++;
                        if (objectType == 1)
                            initPacket.Clear();
                        break;
                    case 0x03:
                        answer.AddRange(BitConverter.GetBytes((uint)received.Count));
                        answer.AddRange(BitConverter.GetBytes(Crc32(received)));
                        break;
                    case 0x04:
                        // No further data object within a second: the image is complete.
                        var created = objectsCreated;
                        if (objectType == 2)
                            Task.Delay(1000).ContinueWith(_ => { if (created == objectsCreated) Restart(); });
                        break;
                }
                SimulatedDevices.Send(dfuControlPoint, AnswerMs, answer.ToArray());
            }
        }

        /// <summary>
        /// Leaves the bootloader on the new firmware and advertises as the tracker again.
        /// </summary>
        void Restart()
        {
            Device done;
            lock (gate)
            {
                done = bootloader;
                bootloader = null;
                FirmwareVersion = LatestFirmware;
                advert = SimulatedDevices.Advertise(adapter, advert, Advert(device));
            }
            done.CancelConnection();
        }

        static uint Crc32(IEnumerable<byte> bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? crc >> 1 ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
