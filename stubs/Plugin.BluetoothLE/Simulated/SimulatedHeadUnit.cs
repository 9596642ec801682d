// Simulated device, a stand-in: the user's head unit ("Litebox") as the phone's Bluetooth sees it. No
// real unit: it answers the head-unit protocol plainly (control points, note uploads and results, time
// sync, firmware pages), and its user punches: each pad in turn while pairing (one every 500 ms), every
// note it was sent at its time while a track plays, on a steady 750 ms beat in freestyle, the greenest
// pad of a menu.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Plugin.BluetoothLE.Simulated
{
    public class SimulatedHeadUnit
    {
        /// <summary>
        /// The firmware a unit runs out of the box and after an update: the server's current image.
        /// </summary>
        public static readonly Version LatestFirmware = new Version(2, 9, 8);

        /// <summary>
        /// The firmware the unit runs (GET_VERSION); a firmware update sets it to LatestFirmware.
        /// </summary>
        public Version FirmwareVersion { get; set; } = LatestFirmware;

        /// <summary>
        /// Advertised in the manufacturer data; the app sends it to the server.
        /// </summary>
        public int SerialNumber { get; set; } = 27310;

        /// <summary>
        /// False: the unit is at the edge of the phone's range; its advertisements still get
        /// through, but nothing over a connection does, so it never answers.
        /// </summary>
        public bool InRange { get; set; } = true;

        /// <summary>
        /// The pads' force thresholds, as the app last set them (07 01 t0 … t5).
        /// </summary>
        public byte[] ForceThresholds { get; private set; }

        /// <summary>
        /// How long after each beat its user punches in freestyle (what calibration measures).
        /// </summary>
        public int LateMs { get; set; }

        /// <summary>
        /// False while the unit is switched off: its connection drops and it doesn't advertise.
        /// </summary>
        public bool SwitchedOn
        {
            get => switchedOn;
            set
            {
                lock (gate)
                {
                    switchedOn = value;
                    if (!switchedOn)
                        advert = SimulatedDevices.Advertise(adapter, advert, null);
                }
                if (!value)
                    device.CancelConnection();
            }
        }

        enum Mode { Idle, Menu, PunchTrack, Freestyle }

        const int AnswerMs = 50;
        const int BeatMs = 750;
        const byte PunchForce = 4;      // the user's freestyle punches, on the app's force rating of 0–5

        readonly Adapter adapter;
        readonly Device device = new Device("Litebox", new Guid("60000000-0000-0000-0000-0000000000a1"));
        readonly GattCharacteristic controlPoint, dataLoadReceive, timeSyncReceive, firmwareControlPoint;
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly object gate = new object();
        IScanResult advert;
        bool switchedOn = true;
        byte punchedPad;
        IDisposable ticker;
        int session;

        Mode mode;
        bool playing;
        long? phoneOffset;          // the app's gameplay ms = unit ms + phoneOffset, from the time sync
        long nextTimestamp, nextBeat, menuPunchAt;
        byte menuPad;
        int punches;
        readonly SortedDictionary<int, byte[]> track = new SortedDictionary<int, byte[]>();   // index → 7-byte note
        readonly Dictionary<int, byte[]> results = new Dictionary<int, byte[]>();            // index → 7-byte result

        int bank, page, pageFill;
        readonly byte[] pageData = new byte[2048];
        readonly Dictionary<int, byte[]> image = new Dictionary<int, byte[]>();

        public SimulatedHeadUnit(Adapter adapter)
        {
            this.adapter = adapter;
            var service = new GattService(new Guid("43ABF632-6AD7-4CD0-A6B8-000BEBB5FAA6"));
            controlPoint = service.Add(new Guid("a5887ce9-160b-4238-add6-3757f64bfcfd"), CharacteristicProperties.Write | CharacteristicProperties.Notify);
            var dataLoadSend = service.Add(new Guid("8be06e5e-5cfd-4a4e-8d2b-e80f0b0689d6"), CharacteristicProperties.WriteWithoutResponse);
            dataLoadReceive = service.Add(new Guid("adb53c85-7a04-4c68-b309-c694a3df3876"), CharacteristicProperties.Notify);
            var playbackStatus = service.Add(new Guid("29eda14a-f221-4a9b-bf83-43da05d4f3b5"), CharacteristicProperties.Write);
            var timeSyncSend = service.Add(new Guid("16cc30c0-fab8-48e5-903e-87bd8a9ee104"), CharacteristicProperties.WriteWithoutResponse);
            timeSyncReceive = service.Add(new Guid("e587f298-e119-4fec-9d5e-16c728c093e6"), CharacteristicProperties.Notify);
            service.Add(new Guid("09b4041f-0a90-4401-9aba-b4623adc34b7"), CharacteristicProperties.Write);
            firmwareControlPoint = service.Add(new Guid("9D47B456-2047-46FD-87DB-A7362413DEE6"), CharacteristicProperties.Write | CharacteristicProperties.Notify);
            var firmwareData = service.Add(new Guid("BEF225B3-9ADE-4F64-B9C3-923B301E5E27"), CharacteristicProperties.WriteWithoutResponse);
            device.Services.Add(service);

            Heard(controlPoint).Subscribe(x => OnControlPoint(x.Data));
            Heard(dataLoadSend).Subscribe(x => OnNotePacket(x.Data));
            Heard(playbackStatus).Subscribe(x => { lock (gate) playing = x.Data[0] == 1; });
            Heard(timeSyncSend).Subscribe(x => OnTimeSync(x.Data));
            Heard(firmwareControlPoint).Subscribe(x => OnFirmwareControlPoint(x.Data));
            Heard(firmwareData).Subscribe(x => OnFirmwareData(x.Data));
            device.WhenStatusChanged().Subscribe(OnStatus);
            // Pairing: the user punches the next pad every 500 ms, and the unit advertises it.
            Observable.Interval(TimeSpan.FromMilliseconds(500)).Subscribe(_ =>
            {
                lock (gate)
                {
                    punchedPad = (byte)((punchedPad + 1) % 6);
                    if (device.Status == ConnectionStatus.Disconnected)
                        Advertise();
                }
            });
        }

        long Now => clock.ElapsedMilliseconds;

        IObservable<CharacteristicGattResult> Heard(GattCharacteristic characteristic) => characteristic.WhenWritten().Where(_ => InRange);

        void Advertise()
        {
            if (!switchedOn)
                return;
            // Company id (0xFFFF), four bytes, the punched pad at 6, the serial number (LE) at 7, one byte.
            var data = new byte[12];
            data[0] = data[1] = 0xFF;
            data[6] = punchedPad;
            BitConverter.GetBytes(SerialNumber).CopyTo(data, 7);
            advert = SimulatedDevices.Advertise(adapter, advert, new ScanResult(device, new AdvertisementData { LocalName = device.Name, ManufacturerData = data }));
        }

        void OnStatus(ConnectionStatus status)
        {
            lock (gate)
            {
                session++;
                mode = Mode.Idle;
                playing = false;
                ResetPlay();
                ticker?.Dispose();
                if (status == ConnectionStatus.Connected)
                {
                    advert = SimulatedDevices.Advertise(adapter, advert, null);
                    ticker = Observable.Interval(TimeSpan.FromMilliseconds(10)).Subscribe(_ => Tick());
                }
                else
                {
                    Advertise();
                }
            }
        }

        /// <summary>
        /// Upload mode (05 00) and a new connection: no notes, no results, no clock.
        /// </summary>
        void ResetPlay()
        {
            track.Clear();
            results.Clear();
            punches = 0;
            phoneOffset = null;
        }

        void OnControlPoint(byte[] command)
        {
            lock (gate)
            {
                switch (command[0])
                {
                    case 4:     // play mode: 01 freestyle (all green), 00 punch track
                        mode = command[1] == 1 ? Mode.Freestyle : Mode.PunchTrack;
                        phoneOffset = null;
                        nextBeat = 0;
                        SimulatedDevices.Send(controlPoint, AnswerMs, 4, 1);
                        break;
                    case 5:     // upload mode, no answer
                        ResetPlay();
                        break;
                    case 7:     // force thresholds
                        ForceThresholds = command.Skip(2).Take(6).ToArray();
                        SimulatedDevices.Send(controlPoint, AnswerMs, 7, 1);
                        break;
                    case 8:     // 01 menu with six RGB colours, 00 idle
                        mode = command[1] == 1 ? Mode.Menu : Mode.Idle;
                        if (mode == Mode.Menu)
                        {
                            // A second later the user punches the greenest pad (RGB from byte 2).
                            menuPad = (byte)Enumerable.Range(0, 6).OrderByDescending(pad => command[3 + 3 * pad] - Math.Max(command[2 + 3 * pad], command[4 + 3 * pad])).First();
                            menuPunchAt = Now + 1000;
                        }
                        SimulatedDevices.Send(controlPoint, AnswerMs, 8, 1);
                        break;
                }
            }
        }

        /// <summary>
        /// Takes the packet's notes, answers with the next note index it needs and the results from
        /// the number the app has received.
        /// </summary>
        void OnNotePacket(byte[] packet)
        {
            lock (gate)
            {
                for (int i = 0; i < (packet[4] & 0x0F); i++)
                {
                    var note = packet.Skip(5 + 7 * i).Take(7).ToArray();
                    track[note[0] | note[1] << 8] = note;
                }
                int needed = 0;
                while (track.ContainsKey(needed))
                    needed++;
                int received = packet[0] | packet[1] << 8;
                var answer = new byte[19];
                answer[0] = (byte)needed;
                answer[1] = (byte)(needed >> 8);
                while (answer[4] < 2 && results.TryGetValue(received + answer[4], out var result))
                    result.CopyTo(answer, 5 + 7 * answer[4]++);
                SimulatedDevices.Send(dataLoadReceive, 20, answer);
            }
        }

        /// <summary>
        /// [unit timestamp echoed][phone ms when it arrived][phone ms now] (LE): the phone's clock now,
        /// corrected by half the round trip.
        /// </summary>
        void OnTimeSync(byte[] message)
        {
            lock (gate)
            {
                long now = Now, sent = BitConverter.ToUInt32(message, 0), received = BitConverter.ToUInt32(message, 4), phone = BitConverter.ToUInt32(message, 8);
                long roundTrip = sent == 0 ? 0 : Math.Max(0, now - sent - (phone - received));
                phoneOffset = phone + roundTrip / 2 - now;
            }
        }

        void Tick()
        {
            lock (gate)
            {
                long now = Now;
                if (mode == Mode.Menu && menuPunchAt > 0 && now >= menuPunchAt)
                {
                    menuPunchAt = 0;
                    Punch(punches++, 0, menuPad, 64);
                }
                if (!playing)
                    return;
                if (now >= nextTimestamp)
                {
                    nextTimestamp = now + 500;
                    SimulatedDevices.Send(timeSyncReceive, 0, BitConverter.GetBytes((uint)now));
                }
                if (phoneOffset == null)
                    return;
                long gameplay = now + phoneOffset.Value;
                if (mode == Mode.PunchTrack)
                {
                    // One result a note, numbered as the note, when its time comes.
                    foreach (var note in track.Where(x => !results.ContainsKey(x.Key) && (x.Value[2] | x.Value[3] << 8 | x.Value[4] << 16) <= gameplay).ToList())
                        Punch(note.Key, gameplay, (byte)(note.Value[5] & 0x7F), (byte)(note.Value[6] & 0x7F));
                }
                else if (mode == Mode.Freestyle)
                {
                    if (nextBeat == 0)
                        nextBeat = (gameplay / BeatMs + 1) * BeatMs;
                    if (gameplay >= nextBeat + LateMs)
                    {
                        Punch(punches, gameplay, (byte)(punches % 6), PunchForce);
                        punches++;
                        nextBeat += BeatMs;
                    }
                }
            }
        }

        /// <summary>
        /// A result: index, time (24 bits), pad with SawGreen, force with DidPunch.
        /// </summary>
        void Punch(int index, long timeMs, byte pad, byte force)
        {
            var time = (uint)Math.Max(0, timeMs);
            results[index] = new byte[] { (byte)index, (byte)(index >> 8), (byte)time, (byte)(time >> 8), (byte)(time >> 16), (byte)(pad | 0x80), (byte)(force | 0x80) };
        }

        void OnFirmwareControlPoint(byte[] command)
        {
            lock (gate)
            {
                switch (command[0])
                {
                    case 0:     // GET_BANK: the bank not running
                        SimulatedDevices.Send(firmwareControlPoint, AnswerMs, 0, 1, (byte)(bank ^ 1));
                        break;
                    case 1:     // SET_PAGE
                        page = command[1];
                        pageFill = 0;
                        Array.Clear(pageData, 0, pageData.Length);
                        SimulatedDevices.Send(firmwareControlPoint, AnswerMs, 1, 1);
                        break;
                    case 2:     // COMMIT_PAGE with its CRC, high byte first
                        bool pageGood = Crc16(pageData) == (command[1] << 8 | command[2]);
                        if (pageGood)
                            image[page] = (byte[])pageData.Clone();
                        SimulatedDevices.Send(firmwareControlPoint, AnswerMs, 2, (byte)(pageGood ? 1 : 0));
                        break;
                    case 3:     // COMMIT_UPDATE, from 2.9.0 with the image's CRC and length (BE)
                        int length = command.Length >= 7 ? command[3] << 24 | command[4] << 16 | command[5] << 8 | command[6] : image.Count * 2048;
                        var pages = Enumerable.Range(0, length / 2048).ToList();
                        bool imageGood = length > 0 && pages.All(image.ContainsKey)
                            && (command.Length < 7 || Crc16(pages.SelectMany(x => image[x]).ToArray()) == (command[1] << 8 | command[2]));
                        image.Clear();
                        SimulatedDevices.Send(firmwareControlPoint, AnswerMs, 3, (byte)(imageGood ? 1 : 0));
                        if (imageGood)
                        {
                            // Restarts on the new bank and firmware, dropping the connection.
                            bank ^= 1;
                            FirmwareVersion = LatestFirmware;
                            var restarting = session;
                            Task.Delay(AnswerMs + 200).ContinueWith(_ =>
                            {
                                if (restarting == session)
                                    device.CancelConnection();
                            });
                        }
                        break;
                    case 4:     // GET_VERSION
                        SimulatedDevices.Send(firmwareControlPoint, AnswerMs, 4, 1, (byte)FirmwareVersion.Major, (byte)FirmwareVersion.Minor, (byte)FirmwareVersion.Build);
                        break;
                }
            }
        }

        void OnFirmwareData(byte[] segment)
        {
            lock (gate)
            {
                int count = Math.Min(segment.Length, pageData.Length - pageFill);
                Array.Copy(segment, 0, pageData, pageFill, count);
                pageFill += count;
            }
        }

        /// <summary>
        /// CRC-16/CCITT, initial value 0x1D0F.
        /// </summary>
        static int Crc16(byte[] bytes)
        {
            int crc = 0x1D0F;
            foreach (var b in bytes)
            {
                crc ^= b << 8;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? (crc << 1 ^ 0x1021) & 0xFFFF : crc << 1 & 0xFFFF;
            }
            return crc;
        }
    }
}
