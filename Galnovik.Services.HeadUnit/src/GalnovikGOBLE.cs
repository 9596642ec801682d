/*
 * Talks to one Bluetooth LE head unit. The constructor reads the side and label number from the
 * advertised name. ConnectInternal subscribes to characteristic discovery and then connects, and
 * pushes every discovered characteristic into a replay subject that the other methods await by
 * UUID. Control-point notifications go through OnReceiveControlPoint, which acknowledges transport
 * packets, sends the current time once and assembles two-packet punch messages into GOPunch
 * events. UploadFirmware runs a DFU exchange in which a notification handler feeds replay subjects
 * that the sending code awaits step by step, each with a 2-second timeout.
 */
using Galnovik.Services.HeadUnit.Data;
using Galnovik.Services.HeadUnit.Firmware;
using Plugin.BluetoothLE;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;

namespace Galnovik.Services.HeadUnit
{
	internal class GalnovikGOBLE : IGalnovikGO
	{
		/// <summary>
		/// Taken around changes to bleDevice and to the disposables list in the constructor, in the
		/// disconnect subscriptions and in Disconnect.
		/// </summary>
		private object bleDeviceLock = new object();
		private IDevice bleDevice;
		/// <summary>
		/// Replays every discovered characteristic to later subscribers. A lookup by
		/// Where(Uuid).FirstAsync() therefore finds a characteristic discovered earlier, or waits
		/// with no timeout until it appears.
		/// </summary>
		private readonly ReplaySubject<IGattCharacteristic> gattCharacteristics = new ReplaySubject<IGattCharacteristic>();

		public Guid guid { get; private set; }

		/// <summary>
		/// Set when a tagged control packet starts a punch and cleared by any other
		/// application-layer start packet. It tells the continuation branch whether to combine the
		/// next packet with firstPunchPacket.
		/// </summary>
		private bool receivingPunchMessage;
		private byte[] firstPunchPacket;
		private GOPunch currentPunch;

		private bool timeMessageSent;

		/// <summary>
		/// Taken from a control packet with version 0 and used to acknowledge the continuation
		/// packets that follow it.
		/// </summary>
		private ushort activeAppLayerNumber;

		public char Chirality { get; private set; }

		public int LabelID { get; private set; }

		/// <summary>
		/// Chirality stays '\0' when the advertised name is too short to carry it, and then both
		/// Left and Right are false.
		/// </summary>
		public bool Left { get { return Chirality == 'L'; } }

		public bool Right { get { return Chirality == 'R'; } }

		public string FirmwareVersion { get; private set; }

		public string SoftwareVersion { get; private set; }

		// used to compare firmware versions
		public DeviceFirmwareVersion ParsedVersion { get; private set; }

		public bool DFUMode { get; private set; }

		/// <summary>
		/// Static, so all instances share one download helper and its LatestServerVersion.
		/// </summary>
		internal static readonly GOFirmwareDownload FirmwareDownload = new GOFirmwareDownload();

		private Guid UUID_BATTERY_SERVICE = new Guid("0000180F-0000-1000-8000-00805F9B34FB");
		private Guid UUID_BATTERY_LEVEL = new Guid("00002A19-0000-1000-8000-00805F9B34FB");
		private Guid UUID_BX100_SERVICE = new Guid("0000FD00-0000-1000-8000-00805F9B34FB");
		/// <summary>
		/// The punch data and control-point characteristics each exist under two UUIDs. Discovery
		/// accepts either one, while writes pick one by whether ParsedVersion is at least 1.7.1.
		/// </summary>
		private Guid UUID_LIVE_PUNCH_DATA_PRE_171 = new Guid("0000FD09-0000-1000-8000-00805F9B34FB");
		private Guid UUID_LIVE_PUNCH_DATA_POST_171 = new Guid("F1570010-EEAC-CEDA-173A-001173B04E12");
		private Guid UUID_BX100_CONTROL_POINT_NOTIFY_PRE_171 = new Guid("0000FD19-0000-1000-8000-00805F9B34FB");
		private Guid UUID_BX100_CONTROL_POINT_NOTIFY_POST_171 = new Guid("F1570020-EEAC-CEDA-173A-001173B04E12");
		private Guid UUID_BX100_CONTROL_POINT_WRITE_PRE_171 = new Guid("0000FD1A-0000-1000-8000-00805F9B34FB");
		private Guid UUID_BX100_CONTROL_POINT_WRITE_POST_171 = new Guid("F1570021-EEAC-CEDA-173A-001173B04E12");
		private Guid UUID_FIRMWARE_VERSION = new Guid("00002A26-0000-1000-8000-00805F9B34FB");
		private Guid UUID_SOFTWARE_VERSION = new Guid("00002A28-0000-1000-8000-00805F9B34FB");
		private Guid UUID_BX100_DFU_CHAR = new Guid("0000FD0A-0000-1000-8000-00805F9B34FB");

		/// <summary>
		/// Subscriptions released by Disconnect.
		/// </summary>
		private List<IDisposable> disposables = new List<IDisposable>();

		private Guid DFU_SERVICE_UUID = new Guid("0000FE59-0000-1000-8000-00805F9B34FB");
		private Guid DFU_CP_UUID = new Guid("8EC90001-F315-4F60-9FB8-838830DAEA50");
		private Guid DFU_PACKET_UUID = new Guid("8EC90002-F315-4F60-9FB8-838830DAEA50");

		public event EventHandler OnConnectEvent;

		public event EventHandler OnDisconnectEvent;

		public event EventHandler<Exception> OnConnectionFailed;

		public event EventHandler<GOPunch> OnPunchReceived;

		public event EventHandler<GOPunch> OnPunchDataUpdate;

		private event EventHandler<int> onReceiveBatteryLevel;

		/// <summary>
		/// Each handler added also starts a one-off battery read on a background task. That task
		/// waits for the battery characteristic to be discovered, so a new subscriber gets a value
		/// without waiting for the next per-minute read.
		/// </summary>
		public event EventHandler<int> OnReceiveBatteryLevel
		{
			add
			{
				onReceiveBatteryLevel += value;

				// run on separate thread because this call can happen on main thread
				Task.Run(async () => 
				{
					var batteryCharacteristic = await gattCharacteristics.Where(x => x.Uuid == UUID_BATTERY_LEVEL).FirstAsync();
					var result = await batteryCharacteristic.Read();
					ReceiveBatteryLevel(result);
				});
			}
			remove
			{
				onReceiveBatteryLevel -= value;
			}
		}

        /// <summary>
        /// Worked example: the advertised name "Heat L12" is longer than "Heat L", so Chirality is
        /// the character at index 5, 'L'. Splitting on 'L' gives "Heat " and "12", and LabelID
        /// becomes 12. A name of six characters or fewer leaves Chirality as '\0', the split yields
        /// one part, and LabelID stays 0.
        /// </summary>
        public GalnovikGOBLE(IScanResult initialScanResult)
        {
			lock (bleDeviceLock)
			{
				bleDevice = initialScanResult.Device;
				guid = bleDevice.Uuid;
				var localName = initialScanResult?.AdvertisementData?.LocalName ?? initialScanResult.Device.Name;

				if (localName.Length > "Heat L".Length)
				{
					Chirality = localName["Heat ".Length];
				}

				var nameParts = localName.Split(Chirality);
				// For a left unit whose name contains 'L' twice, such as "Heat L2L12", the split
				// gives three parts. The first part is dropped and LabelID is parsed from the last
				// one, 12.
				if (Chirality == 'L' && nameParts.Length == 3) // Only the left has a third item that is the generation number - ignore it.
				{
					nameParts = new string[]
					{
						nameParts[1],
						nameParts[2],
					};
				}

				if (nameParts.Length == 2)
				{
					// A non-numeric label leaves LabelID at 0, which ConnectInternal treats
					// separately.
					if (int.TryParse(nameParts[1], out int result))
					{
						LabelID = result;
					}
				}

				// Read from the advertised local name only, not from the device-name fallback.
				// While it is true, OnReceiveControlPoint ignores every notification.
				DFUMode = initialScanResult?.AdvertisementData?.LocalName?.Contains("_OTA") ?? false;
			}
		}

		/// <summary>
		/// OnConnectEvent is raised from the discovery path rather than when the link comes up.
		/// Normally it fires after the software version has been read and parsed; when LabelID is 0
		/// it fires as soon as a punch data characteristic is found. Each raise also registers a
		/// disconnect handler that forwards to OnDisconnectEvent.
		/// </summary>
		public void ConnectInternal()
		{
			lock (bleDeviceLock)
			{
				disposables.Add(bleDevice.WhenAnyCharacteristicDiscovered().Subscribe(async (characteristic) =>
				{
					gattCharacteristics.OnNext(characteristic);

					if (characteristic.Uuid == UUID_LIVE_PUNCH_DATA_PRE_171 || characteristic.Uuid == UUID_LIVE_PUNCH_DATA_POST_171)
					{
						// Label 0 units don't wait for a software version, so SoftwareVersion is
						// set to a fixed non-empty text instead.
						if (LabelID == 0)
						{
							SoftwareVersion = "Tester's";
							lock (bleDeviceLock)
							{
								disposables.Add(bleDevice?.WhenDisconnected().Subscribe((device) =>
								{
									OnDisconnectEvent?.Invoke(this, null);
								}));
							}

							OnConnectEvent?.Invoke(this, null);
						}
					}
					if (characteristic.Uuid == UUID_FIRMWARE_VERSION)
					{
						Task.Run(async () =>
						{
							var firmwareVersionResult = await characteristic.Read();
							FirmwareVersion = Encoding.Default.GetString(firmwareVersionResult.Data);
						});
					}
					else if (characteristic.Uuid == UUID_SOFTWARE_VERSION)
					{
						// ParsedVersion is assigned before OnConnectEvent fires, so connect
						// handlers and the write-characteristic choice see the parsed value.
						Task.Run(async () =>
						{
							var softwareVersionResult = await characteristic.Read();
							SoftwareVersion = Encoding.Default.GetString(softwareVersionResult.Data);
							var verString = SoftwareVersion;
							// Strips leading non-digits before parsing, so "v1.7.2" becomes
							// "1.7.2"; a string with no digits ends up empty.
							while (!string.IsNullOrEmpty(verString) && !char.IsNumber(verString[0]))
							{
								verString = verString.Substring(1, verString.Length - 1);
							}
							DeviceFirmwareVersion.TryParse(verString, out var ver);
							ParsedVersion = ver;
							lock (bleDeviceLock)
							{
								disposables.Add(bleDevice?.WhenDisconnected().Subscribe((device) =>
								{
									OnDisconnectEvent?.Invoke(this, null);
								}));
							}

							OnConnectEvent?.Invoke(this, null);
						});
					}

					if (characteristic.Uuid == UUID_BX100_CONTROL_POINT_NOTIFY_PRE_171 ||
						characteristic.Uuid == UUID_BX100_CONTROL_POINT_NOTIFY_POST_171)
					{
						// Notifications are enabled before subscribing, and each one is handled by
						// OnReceiveControlPoint.
						var result = await characteristic.EnableNotifications(true);
						characteristic.WhenNotificationReceived().Subscribe(OnReceiveControlPoint);
					}
					if (characteristic.Uuid == UUID_BATTERY_LEVEL)
					{
						// Reads the battery level once a minute while the subscription lives;
						// Disconnect disposes it.
						disposables.Add(characteristic.ReadInterval(TimeSpan.FromMinutes(1)).Subscribe(ReceiveBatteryLevel));
					}
				}));
				this.bleDevice.Connect(new ConnectionConfig() { AutoConnect = false });
			}
		}

		/// <summary>
		/// Cancels the link, disposes every stored subscription and raises OnDisconnectEvent, all
		/// while holding the lock.
		/// </summary>
		public void Disconnect()
		{
			lock (bleDeviceLock)
			{
				bleDevice?.CancelConnection();
				foreach (var disposable in disposables)
				{
					disposable.Dispose();
				}
				OnDisconnectEvent?.Invoke(this, null);
			}
		}

		/// <summary>
		/// Byte 0 is a sequence number. Byte 1 holds flags: bit 7 control, bit 6 application layer,
		/// bit 5 raw data received, and the low four bits the version. Bytes 2-3 are a big-endian
		/// transfer length. Packets without the control flag, or with version 0, start an
		/// application-layer message; control packets with the application-layer flag and a nonzero
		/// version continue one. Because the method is async void, failures such as a packet too
		/// short for an index are caught and logged.
		/// </summary>
		private async void OnReceiveControlPoint(CharacteristicGattResult result)
		{
			if (DFUMode)
			{
				return;
			}
			try
			{
				var sequence = result.Data[0];
				var b1 = result.Data[1];
				var transferLength = EndiannessHandler.GetUInt16BigEndian(result.Data, 2);
				var controlFlag = (b1 & 0b10000000) != 0;
				var appLayerFlag = (b1 & 0b01000000) != 0;
				var rawDataReceivedPkt = (b1 & 0b00100000) != 0;
				var version = (byte)(b1 & 0b00001111);
				if (rawDataReceivedPkt)
				{
					// these are not worthwhile, ignore them
					return;
				}
				if (!controlFlag || version == 0)
				{
					// application layer data on its own
					// I'm going to just assume this is transport layer, just for the punch stuff
					var appLayerNumber = EndiannessHandler.GetUInt16BigEndian(result.Data, 3);
					var appLayerTag = result.Data[5];
					var appLayerProtocol = result.Data[6];
					var appLayerCompression = result.Data[6];
					// The punch number in bytes 10-11 decides whether a punch is new.
					// OnPunchReceived fires only when that number differs from the current
					// punch's, so a repeated first packet reuses the same GOPunch.
					if (appLayerTag == 1 && controlFlag)
					{
						var punchNumber = EndiannessHandler.GetUInt16BigEndian(result.Data, 10);
						if (currentPunch == null || currentPunch.PacketNumber != punchNumber)
						{
							currentPunch = new GOPunch() { PacketNumber = punchNumber, Chirality = Chirality, FirstPacket = result.Data };
							OnPunchReceived?.Invoke(this, currentPunch);
						}
						// Kept so it can be combined with the continuation packet, which carries
						// the rest of the punch fields.
						firstPunchPacket = result.Data;
						receivingPunchMessage = true;
					}
					else
					{
						receivingPunchMessage = false;
					}
					// If we have high security enabled, application layer data is the first thing that comes in, so we should do a transport layer ack
					if (!controlFlag)
					{
						// Uses the post-1.7.1 write UUID when a software version is known and
						// ParsedVersion is at least 1.7.1, and the pre-1.7.1 one otherwise.
						var bx100Write = await gattCharacteristics.Where(x => x.Uuid == (!String.IsNullOrEmpty(SoftwareVersion) && ParsedVersion >= new DeviceFirmwareVersion(new Version(1, 7, 1)) ? UUID_BX100_CONTROL_POINT_WRITE_POST_171 : UUID_BX100_CONTROL_POINT_WRITE_PRE_171)).FirstAsync();
						var ackResult = await bx100Write.WriteWithoutResponse(BuildTransportAck(appLayerNumber).ToArray());
						// timeMessageSent is never cleared, so the time message is sent only after
						// the first such acknowledgement this object makes. It holds the current
						// Unix seconds as four big-endian bytes after a fixed header, followed by
						// a checksum.
						if (!timeMessageSent)
						{
							var unixCurTime = (uint)DateTimeOffset.Now.ToUnixTimeSeconds();
							var appLayerTime = new List<byte>() { 0xFF, 0x00, 0x0F, 0x00, 0x01, 0x01, 0x10, 0x08, 0x01, 0x04 };
							appLayerTime.AddRange(EndiannessHandler.GetBytesBigEndian(unixCurTime));
							AppendChecksum(appLayerTime);
							var timeResult = await bx100Write.WriteWithoutResponse(appLayerTime.ToArray());
							timeMessageSent = true;
						}
					}
					else
					{
						// Continuation packets are acknowledged with this stored number rather
						// than one read from their own bytes.
						activeAppLayerNumber = appLayerNumber;
					}
				}
				else if (controlFlag && appLayerFlag)
				{
					// data spans multiple packets
					var bx100Write = await gattCharacteristics.Where(x => x.Uuid == (!String.IsNullOrEmpty(SoftwareVersion) && ParsedVersion >= new DeviceFirmwareVersion(new Version(1, 7, 1)) ? UUID_BX100_CONTROL_POINT_WRITE_POST_171 : UUID_BX100_CONTROL_POINT_WRITE_PRE_171)).FirstAsync();
					// send the data link layer ack
					var ackResult = await bx100Write.WriteWithoutResponse(BuildTransportAck(activeAppLayerNumber).ToArray());
					if (receivingPunchMessage)
					{
						// read this entire message
						var combinedPacket = firstPunchPacket.Skip(7).Take(firstPunchPacket.Length - 8).Concat(result.Data.Skip(3).Take(result.Data.Length - 4)).Skip(3).ToArray();
						// 21 bytes covers every field read below: 0-1 the historical number, 2 the
						// type, 3-8 three 16-bit values, 9-11 and 12-14 two 24-bit values built
						// from a high byte and a big-endian word, 15-18 Unix seconds and 19-20
						// milliseconds.
						if (combinedPacket.Length >= 21)
						{
							currentPunch.HistoricalPunchNumber = EndiannessHandler.GetUInt16BigEndian(combinedPacket, 0);
							currentPunch.PunchType = (GOPunch.PunchTypes)combinedPacket[2];
							currentPunch.AttackTimeMS = EndiannessHandler.GetUInt16BigEndian(combinedPacket, 3);
							currentPunch.WithdrawTimeMS = EndiannessHandler.GetUInt16BigEndian(combinedPacket, 5);
							currentPunch.Acceleration = EndiannessHandler.GetUInt16BigEndian(combinedPacket, 7);
							currentPunch.Speed = (uint)((combinedPacket[9] << 16) | EndiannessHandler.GetUInt16BigEndian(combinedPacket, 10));
							currentPunch.Distance = (uint)((combinedPacket[12] << 16) | EndiannessHandler.GetUInt16BigEndian(combinedPacket, 13));
							currentPunch.UnixTimestamp = EndiannessHandler.GetUInt32BigEndian(combinedPacket, 15);
							currentPunch.TimestampMS = EndiannessHandler.GetUInt16BigEndian(combinedPacket, 19);
							currentPunch.FirstPacket = firstPunchPacket;
							currentPunch.SecondPacket = result.Data;
							// Updates with a zero attack time are filled in but not announced.
							if (currentPunch.AttackTimeMS > 0)
							{
								OnPunchDataUpdate?.Invoke(this, currentPunch);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, ex.Message);
			}
		}

		/// <summary>
		/// Returns true only when the server lookup succeeds and ParsedVersion differs from
		/// LatestServerVersion. Any difference counts, older or newer, and a failed lookup returns
		/// false.
		/// </summary>
		public async Task<bool> NeedsUpdate()
		{
			if (await FirmwareDownload.GetCurrentVersionNumber().ConfigureAwait(false))
			{
				if (ParsedVersion != FirmwareDownload.LatestServerVersion)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Sends three fixed commands to the DFU characteristic in order, awaiting each write. It
		/// waits with no timeout until that characteristic has been discovered.
		/// </summary>
		public async Task RebootInDFU()
		{
			var bxDFUChar = await gattCharacteristics.Where(x => x.Uuid == UUID_BX100_DFU_CHAR).FirstAsync();
			var result = await bxDFUChar.WriteWithoutResponse(new byte[] { 0xA2, 0x4, 0x50, 0x1A });
			result = await bxDFUChar.WriteWithoutResponse(new byte[] { 0xA2, 0x4, 0x51, 0x1B });
			result = await bxDFUChar.WriteWithoutResponse(new byte[] { 0xA2, 0x4, 0x01, 0xA7 });
		}

		/// <summary>
		/// Builds a 6-byte acknowledgement: three fixed bytes, the packet number big-endian, then
		/// the checksum. For number 0x0102 the bytes are FF 20 06 01 02, and the checksum is
		/// (255+32+6+1+2) mod 256 = 40, that is 0x28.
		/// </summary>
		private List<byte> BuildTransportAck(ushort packetNumber)
		{
			var pkg = new List<byte>() { 0xFF, 0x20, 0x06 };
			pkg.AddRange(EndiannessHandler.GetBytesBigEndian(packetNumber));
			AppendChecksum(pkg);
			return pkg;
		}

		/// <summary>
		/// Appends the 8-bit sum of all bytes, since byte addition wraps modulo 256. The list needs
		/// at least one byte, because content[0] seeds the sum.
		/// </summary>
		private void AppendChecksum(List<byte> content)
		{
			var checksum = content[0];
			for (int i = 1; i < content.Count; i++)
			{
				checksum += content[i];
			}
			content.Add(checksum);
		}

		/// <summary>
		/// Passes the first byte of the read, 0-255, to subscribers. An empty result or a handler
		/// that throws is logged rather than thrown.
		/// </summary>
		private void ReceiveBatteryLevel(CharacteristicGattResult result)
		{
			try
			{
				onReceiveBatteryLevel?.Invoke(this, result.Data[0]);
			}
			catch (Exception e)
			{
				Serilog.Log.Error(e, e.Message);
			}
		}

		/// <summary>
		/// First the init packet is selected, created, streamed, CRC-checked and executed. Then the
		/// firmware is sent block by block with the same create, stream, CRC and execute steps.
		/// Each step writes a command and then awaits the matching subject. Progress runs from 1 to
		/// 100 as 1 + 99 × bytes sent / total bytes, rounded up.
		/// </summary>
		public async Task UploadFirmware(System.IO.Stream initPacket, System.IO.Stream firmwareData, IProgress<int> progress)
		{
			progress.Report(1);

			var bxDFUChar = await gattCharacteristics.Where(x => x.Uuid == DFU_CP_UUID).FirstAsync();
			var bxDFUPacket = await gattCharacteristics.Where(x => x.Uuid == DFU_PACKET_UUID).FirstAsync();

			byte[] initPacketBytes = initPacket.ToByteArray();
			byte[] firmwareBytes = firmwareData.ToByteArray();
			float totalBytes = initPacketBytes.Length + firmwareBytes.Length;

			await bxDFUChar.EnableNotifications(true);

			var mtu = 20;

			// Replay subjects keep a response that arrives before the code starts awaiting it, so
			// a fast reply isn't lost between the write and the subscription.
			var initPacketMaxSizeObservable = new ReplaySubject<uint>();
			var initPacketStartObservable = new ReplaySubject<bool>();
			var initPacketConfirmedObservable = new ReplaySubject<bool>();
			var initPacketTransferCompleteObservable = new ReplaySubject<bool>();
			var firmwareBlockMaxSizeObservable = new ReplaySubject<uint>();
			var firmwareBlockCreateSequence = new ReplaySubject<int>();
			var firmwareBlockCrcSequence = new ReplaySubject<int>();
			var firmwareBlockCommitSequence = new ReplaySubject<int>();
			// These locals are shared with the handler below. They decide whether a response
			// belongs to the init packet or to a firmware block, and which block number it is
			// tagged with.
			bool initPacketDone = false;
			var firmwareBlockNumber = 0;
			var firmwareBlockMaxSize = 1;

			bxDFUChar.WhenNotificationReceived().Subscribe((result) =>
			{
				// Each response is read as a response code, the request opcode and a status. Only
				// code 0x60 is acted on, and any nonzero status counts as success.
				var c = result.Data[0];
				var r = result.Data[1];
				var status = result.Data[2];
				// This status is only logged, so the step that was waiting for a reply fails by
				// timeout.
				if (status == 0x0B)
				{
					Serilog.Log.Information("Received extended error: " + BitConverter.ToString(result.Data));
					return;
				}
				if (c == 0x60)
				{
					switch (r)
					{
						case 0x01:
							// create
							if (status > 0)
							{
								if (!initPacketDone)
								{
									initPacketStartObservable.OnNext(true);
								}
								else
								{
									Serilog.Log.Information($"Firmware block {firmwareBlockNumber} created");
									firmwareBlockCreateSequence.OnNext(firmwareBlockNumber);
								}
							}
							break;
						case 0x02:
							// set PRN - ignore
							break;
						case 0x03:
							//calculate CRC - look at offset (new length) and CRC
							// pass against acutal CRC (upload finished)
							if (status > 0)
							{
								var offset = EndiannessHandler.GetUInt32LittleEndian(result.Data, 3);
								var CRC = EndiannessHandler.GetUInt32LittleEndian(result.Data, 7);
								uint expectedCRC = 0;
								if (!initPacketDone)
								{
									expectedCRC = new Crc32().ComputeChecksum(initPacketBytes);
								}
								else
								{
									// The expected CRC covers every firmware byte sent so far, not
									// just this block. With a 4096-byte maximum, block 2 checks
									// the first 12288 bytes, and Take stops at the end of the
									// array on the last block.
									expectedCRC = new Crc32().ComputeChecksum(firmwareBytes.Take((firmwareBlockNumber+1) * firmwareBlockMaxSize).ToArray());
								}
								Serilog.Log.Information($"Got CRC {CRC} at offset {offset}, expected {expectedCRC}");
								if (!initPacketDone)
								{
									initPacketConfirmedObservable.OnNext(CRC == expectedCRC);
								}
								else
								{
									Serilog.Log.Information($"CRC received for firmware block {firmwareBlockNumber}");
									if (CRC != expectedCRC)
									{
										// OnError makes the pending wait for this block throw,
										// which ends the upload.
										firmwareBlockCrcSequence.OnError(new InvalidOperationException($"CRC mismatch for firmware block {firmwareBlockNumber}"));
										break;
									}
									firmwareBlockCrcSequence.OnNext(firmwareBlockNumber);
								}
							}
							break;
						case 0x04:
							//<-- 60 04 01 - execute
							// packet transfer finished sequence is then completed
							if (status > 0)
							{
								if (!initPacketDone)
								{
									initPacketTransferCompleteObservable.OnNext(true);
									// Switches the handler to the firmware phase, so later
									// responses are attributed to firmwareBlockNumber.
									initPacketDone = true;
								}
								else
								{
									Serilog.Log.Information($"Firmware block {firmwareBlockNumber} committed");
									firmwareBlockCommitSequence.OnNext(firmwareBlockNumber);
								}
							}
							break;
						case 0x06:
							// select object - get object length and max size
							if (status > 0)
							{
								var maxSize = EndiannessHandler.GetUInt32LittleEndian(result.Data, 3);
								var offset = EndiannessHandler.GetUInt32LittleEndian(result.Data, 7);
								var crc = EndiannessHandler.GetUInt32LittleEndian(result.Data, 11);
								Serilog.Log.Information($"Max size {maxSize} Offset {offset} CRC {crc}");
								if (!initPacketDone)
								{
									initPacketMaxSizeObservable.OnNext(maxSize);
								}
								else
								{
									firmwareBlockMaxSizeObservable.OnNext(maxSize);
								}
							}
							break;
						case 0x07:
							// get MTU
							if (status > 0)
							{
								// The chunk size comes from byte 3 and is capped at 128; a failed
								// status restores the 20-byte default.
								mtu = result.Data[3];
								if (mtu > 128)
								{
									mtu = 128;
								}
							}
							else
							{
								mtu = 20;
							}
							Serilog.Log.Information($"New MTU {mtu}");
							break;
					}
				}
			});

			await bxDFUChar.Write(new byte[] { 0x06, 0x01 });

			Serilog.Log.Information($"DFU working so far, MTU: {mtu}");

			// Amb races the reply against a source that never produces a value and becomes a
			// TimeoutException after 2 seconds, so whichever comes first decides the result.
			uint maxBlockSize = await initPacketMaxSizeObservable
				.Amb(Observable.Never<uint>().Timeout(TimeSpan.FromMilliseconds(2000), Observable.Throw<uint>(new TimeoutException("Failed to get init packet information in time"))))
				.FirstAsync();
			Serilog.Log.Information(($"Max init packet size: {maxBlockSize}"));

			// Create command for the init object, with its length as 4 little-endian bytes.
			var initPacketResult = await bxDFUChar.Write(new byte[] { 1, 1 }.Concat(EndiannessHandler.GetBytesLittleEndian((uint)initPacket.Length)).ToArray());

			// Wrapping the single observable in an array and calling Concat just awaits its first
			// value.
			await new[] {
				initPacketStartObservable
					.Amb(Observable.Never<bool>().Timeout(TimeSpan.FromMilliseconds(2000), Observable.Throw<bool>(new TimeoutException("Failed to get init packet ready prompt in time"))))
					.FirstAsync() }
				.Concat();
			Serilog.Log.Information("Starting init packet transfer");

			// Sent in mtu-sized chunks with 50 ms between writes; with 20-byte chunks, a 135-byte
			// init packet takes 7 writes.
			for (int i = 0; i < initPacketBytes.Length; i += mtu)
			{
				byte[] packet = initPacketBytes.Skip(i).Take(mtu).ToArray();
				var result = await bxDFUPacket.WriteWithoutResponse(packet);
				await Task.Delay(50);
				// Example: with 10000 bytes in total and 5000 sent, the value is 1 + 49.5, rounded
				// up to 51.
				progress.Report((int)Math.Ceiling(1 + ((99 * i) / totalBytes)));
			}

			progress.Report((int)Math.Ceiling(1 + ((99 * initPacketBytes.Length) / totalBytes)));

			// Calculate CRC (0x03)
			await bxDFUChar.Write(new byte[] { 0x03 });

			var initPacketCrcMatches = await new[] {
				initPacketConfirmedObservable
					.Amb(Observable.Never<bool>().Timeout(TimeSpan.FromMilliseconds(2000), Observable.Throw<bool>(new TimeoutException("Failed to get init packet CRC in time"))))
					.FirstAsync() }
				.Concat();
			// A CRC mismatch stops the upload before the init packet is executed.
			if (!initPacketCrcMatches)
			{
				throw new InvalidOperationException("Init packet CRC mismatch");
			}

			await bxDFUChar.Write(new byte[] { 0x4 });

			await new[] {
				initPacketTransferCompleteObservable
					.Amb(Observable.Never<bool>().Timeout(TimeSpan.FromMilliseconds(2000), Observable.Throw<bool>(new TimeoutException("Failed to get init packet confirmation in time"))))
					.FirstAsync() }
				.Concat();

			// select the data object
			await bxDFUChar.Write(new byte[] { 0x06, 0x02 });

			// Get object length and max block size
			uint maxFirmwareBlockSize = await firmwareBlockMaxSizeObservable
				.Amb(Observable.Never<uint>().Timeout(TimeSpan.FromMilliseconds(2000), Observable.Throw<uint>(new TimeoutException("Failed to get firmware block size in time"))))
				.FirstAsync();

			// Also sets the span of each cumulative CRC check in the handler.
			firmwareBlockMaxSize = (int)maxFirmwareBlockSize;

			// The handler reads this same variable to tag each create, CRC and commit
			// confirmation, and every wait in the loop filters by it. Confirmations replayed from
			// earlier blocks therefore can't satisfy the wait for the current block.
			firmwareBlockNumber = 0;

			// The block count is the length divided by the maximum, rounded up: 10000 bytes with a
			// 4096 maximum gives blocks of 4096, 4096 and 1808 bytes.
			while (firmwareBlockNumber < Math.Ceiling((float)firmwareBytes.Length/(float)firmwareBlockMaxSize))
			{
				byte[] firmwarePacket = firmwareBytes.Skip(firmwareBlockNumber * firmwareBlockMaxSize).Take(firmwareBlockMaxSize).ToArray();

				Serilog.Log.Information($"Starting firmware block {firmwareBlockNumber}, length {firmwarePacket.Length} (max is {firmwareBlockMaxSize})");
				// Create (0x01)
				await bxDFUChar.Write(new byte[] { 0x01, 0x02 }.Concat(EndiannessHandler.GetBytesLittleEndian((uint)firmwarePacket.Length)).ToArray());

				// wait for packet creation confirmation
				await new[] {
					firmwareBlockCreateSequence
						.Where((x) => x == firmwareBlockNumber)
						.Amb(Observable.Never<int>().Timeout(TimeSpan.FromMilliseconds(2000), Observable.Throw<int>(new TimeoutException($"Failed to get create confirmation for firmware block {firmwareBlockNumber}"))))
						.FirstAsync()
					}
					.Concat();

				// send packets
				int delay = 30;
				// When a write throws while the device is still connected, i is moved back so the
				// same chunk is retried, and the gap grows by 10 ms each time. The loop has no retry limit.
				for (int i = 0; i < firmwarePacket.Length; i += mtu)
				{
					byte[] packet = firmwarePacket.Skip(i).Take(mtu).ToArray();
					try
					{
						var result1 = await bxDFUPacket.WriteWithoutResponse(packet);
					}
					catch
					{
						if (bleDevice?.Status != ConnectionStatus.Connected)
						{
							throw;
						}
						// write failed, reset loop and slow down
						i -= mtu;
						delay += 10;
					}
					await Task.Delay(delay);
					progress.Report((int)Math.Ceiling(1 + ((99 * (initPacketBytes.Length + (firmwareBlockNumber * firmwareBlockMaxSize) + i)) / totalBytes)));
				}
				// Reported once the block is fully sent, because the reports inside the loop use
				// the start offset of each chunk rather than its end.
				progress.Report((int)Math.Ceiling(1 + ((99 * (initPacketBytes.Length + (firmwareBlockNumber * firmwareBlockMaxSize) + firmwarePacket.Length)) / totalBytes)));

				// Calculate CRC (0x03)
				// Wait for receipt
				await Task.Delay(100);
				// The handler compares the CRC the device reports with the cumulative expected
				// one.
				await bxDFUChar.Write(new byte[] { 0x03 });

				//<-- 60 03 01 10 00 00 00 3A 4E 2F 9C

				await new[] {
					firmwareBlockCrcSequence
						.Where((x) => x == firmwareBlockNumber)
						.Amb(Observable.Never<int>().Timeout(TimeSpan.FromMilliseconds(2000), Observable.Throw<int>(new TimeoutException($"Failed to get CRC confirmation for firmware block {firmwareBlockNumber}"))))
						.FirstAsync()
					}
					.Concat();

				// Execute (0x04)

				// wait for execution confirmation
				await bxDFUChar.Write(new byte[] { 0x04 });
				//<-- 60 04 01

				await new[] {
					firmwareBlockCommitSequence
						.Where((x) => x == firmwareBlockNumber)
						.Amb(Observable.Never<int>().Timeout(TimeSpan.FromMilliseconds(2000), Observable.Throw<int>(new TimeoutException($"Failed to get CRC confirmation for firmware block {firmwareBlockNumber}"))))
						.FirstAsync()
					}
					.Concat();

				// Advances only after the commit confirmation for the current block has arrived.
				firmwareBlockNumber++;
			}

			// Sets 100 whatever the rounding in the earlier reports.
			progress.Report(100);
		}
	}
}
