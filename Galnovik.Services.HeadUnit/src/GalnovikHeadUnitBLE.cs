using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Plugin.BluetoothLE;
using Galnovik.Services.HeadUnit.Data;
using Galnovik.Services.HeadUnit.Firmware;
using Microsoft.AppCenter.Crashes;

namespace Galnovik.Services.HeadUnit
{
    /// <summary>
    /// Controls one head unit over BLE. Control point writes wait for a notification on the same
    /// characteristic as their acknowledgement. Plain writes complete without one. Most write
    /// failures end in Disconnect, which cancels the connection, stops the results loop and
    /// disposes the subscriptions.
    /// </summary>
    internal class GalnovikHeadUnitBLE : IGalnovikHeadUnit
    {
        //Firmware update data
        private readonly FirmwareDownload firmwareDownload = new FirmwareDownload();
        private DeviceFirmwareVersion localFirmwareVersion;
        /// <summary>
        /// Firmware from this version on expects the whole-image checksum and length in the
        /// commit-update command; see UpdateFirmware.
        /// </summary>
        readonly DeviceFirmwareVersion FileCRCIntroduced;

        //Signals that the initial connection setup has completed successfully
        public IObservable<bool> ConnectionSetupComplete { get => connectionSetupComplete; }
        private readonly Subject<bool> connectionSetupComplete = new Subject<bool>();

        //Cached values for resending to new-bank firmware; built to reflect default values in firmware
        private HeadUnitValues unitValues = new HeadUnitValues();

        //Actual BLE device and values for initial connection
        private IDevice bleDevice;
        /// <summary>
        /// Guards bleDevice and serialises library writes, so only one write is in flight at a time
        /// and Disconnect cannot run in the middle of one.
        /// </summary>
        private object bleDeviceLock = new object();
        private IScanResult initialScanResult;

        //Subject observables for incoming notifications
        private readonly Subject<CharacteristicGattResult> syncMessages = new Subject<CharacteristicGattResult>();
        /// <summary>
        /// Replays every discovered characteristic to later subscribers. Writes that start before
        /// discovery wait in FirstAsync until the matching UUID appears, with no timeout of their
        /// own.
        /// </summary>
        private readonly ReplaySubject<IGattCharacteristic> gattCharacteristics = new ReplaySubject<IGattCharacteristic>();

        //Service and characteristic UUIDs, distilled from the firmware source
        private Guid UUID_LB_SERVICE = new Guid("43ABF632-6AD7-4CD0-A6B8-000BEBB5FAA6");
        private Guid UUID_DATA_LOAD_RECEIVE = new Guid("adb53c85-7a04-4c68-b309-c694a3df3876");
        private Guid UUID_DATA_LOAD_SEND = new Guid("8be06e5e-5cfd-4a4e-8d2b-e80f0b0689d6");
        private Guid UUID_PLAYBACK_STATUS = new Guid("29eda14a-f221-4a9b-bf83-43da05d4f3b5");
        private Guid UUID_LB_CONTROL_PT = new Guid("a5887ce9-160b-4238-add6-3757f64bfcfd");
        private Guid UUID_TIME_SYNC_RECEIVE = new Guid("e587f298-e119-4fec-9d5e-16c728c093e6");
        private Guid UUID_TIME_SYNC_SEND = new Guid("16cc30c0-fab8-48e5-903e-87bd8a9ee104");
        private Guid UUID_ANIMATION_SPEED = new Guid("09b4041f-0a90-4401-9aba-b4623adc34b7");
        private Guid UUID_IDLE_SELECT = new Guid("a9dfc89d-7e5e-432b-b53a-737d81ced823");

        private Guid UUID_FIRMWARE_CONTROL_POINT = new Guid("9D47B456-2047-46FD-87DB-A7362413DEE6");
        private Guid UUID_FIRMWARE_DATA = new Guid("BEF225B3-9ADE-4F64-B9C3-923B301E5E27");
        enum FirmwareUpdateCommands : byte { GET_BANK = 0, SET_PAGE = 1, COMMIT_PAGE = 2, COMMIT_UPDATE = 3, GET_VERSION = 4 }

        //Disposables from our main side of the BLE connection; cleaned up on exit
        readonly int retryCount = 10000;
        /// <summary>
        /// Filled by Connect and disposed by Disconnect. Disconnect does not clear the list, so a
        /// later Disconnect disposes the same entries again.
        /// </summary>
        private List<IDisposable> disposables = new List<IDisposable>();

        /// <summary>
        /// Create a BLE game object controller instance from a device alone (running outside of gameplay)
        /// </summary>
        public GalnovikHeadUnitBLE(IScanResult initialScanResult)
        {
            this.initialScanResult = initialScanResult;
            // Parsed once here so that UpdateFirmware can compare the running version against it.
            DeviceFirmwareVersion.TryParse("2.9.0", out FileCRCIntroduced);
            lock (bleDeviceLock)
            {
                this.bleDevice = initialScanResult.Device;
            }
        }

        /// <summary>
        /// Awaitable method that signals when the connection to the device is completed
        /// </summary>
        public Task WhenConnected(CancellationToken cancellationToken)
        {
            lock (bleDeviceLock)
            {
                return bleDevice.WhenConnected().FirstAsync().ToTask(cancellationToken);
            }
        }

        /// <summary>
        /// Get an observable that will issue if the device becomes disconnected
        /// </summary>
        /// <returns>Observable issued on device disconnect</returns>
        public IObservable<IDevice> WhenDisconnected()
        {
            lock (bleDeviceLock)
            {
                return bleDevice.WhenDisconnected();
            }
        }

        /// <summary>
        /// Set up the control characteristics for incoming messages, and do an initial time sync
        /// </summary>
        private async Task InitialSetup(HeadUnitValues initialValues)
        {
            //Set up the device for controlling gameplay
            try
            {
                // Lane time goes before the thresholds. Any failure in either step aborts setup,
                // disconnects and raises OnConnectionFailed.
                await SetLaneTime(initialValues.LaneTimeLength).ConfigureAwait(false);
                await SetForceThresholds(initialValues.PuckThresholds).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (ex is BLEWriteTimeoutException bleEx)
                    bleEx.SendToAppCenter();
                else
                    Log.Error(ex, ex.Message);
                Disconnect();
                OnConnectionFailed?.Invoke(this, ex);
                return;
            }

            //Get the current firmware version for the local bank, and return that number
            byte[] result = null;
            try
            {
                // The GET_VERSION reply is read by position below, so the device must answer with
                // a header before the version bytes.
                result = await WriteControlPoint(UUID_FIRMWARE_CONTROL_POINT, new byte[] { (byte)FirmwareUpdateCommands.GET_VERSION }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (ex is BLEWriteTimeoutException bleEx)
                    bleEx.SendToAppCenter();
                else
                    Log.Error(ex, ex.Message);
                Disconnect();
                return;
            }
            
            // Reply bytes 2 to 4 hold the three version parts. If the reply is shorter, the parse
            // gets fewer bytes, and its result is stored as is.
            DeviceFirmwareVersion.TryParse(result.Skip(2).Take(3), out DeviceFirmwareVersion fv);
            localFirmwareVersion = fv;
            Log.Information(localFirmwareVersion.ToString());

            // Raised only when every setup step succeeded. On failure, subscribers never see a
            // value from this attempt.
            connectionSetupComplete.OnNext(true);
        }

        /// <summary>
        /// Get the version of the firmware active on the connected device
        /// </summary>
        /// <returns>The local version, or null if the connection hasn't been set up yet</returns>
        public Task<DeviceResponse<DeviceFirmwareVersion>> GetLocalVersion()
        {
            // Reports Success even before setup has run, with a null version in that case.
            return Task.Run(() => new DeviceResponse<DeviceFirmwareVersion>(DeviceResponse.States.Success, localFirmwareVersion));
        }

        /// <summary>
        /// Check the firmware version on the server, and return it if it got it. Cache it if so.
        /// </summary>
        /// <returns>If success, contains the server's version number, either cached or new, otherwise null</returns>
        public async Task<DeviceResponse<DeviceFirmwareVersion>> GetServerVersion()
        {
            if (await firmwareDownload.GetCurrentVersionNumber().ConfigureAwait(false))
                return new DeviceResponse<DeviceFirmwareVersion>(DeviceResponse.States.Success, firmwareDownload.LatestServerVersion);
            else
                return new DeviceResponse<DeviceFirmwareVersion>(DeviceResponse.States.Fail, null);
        }

        /// <summary>
        /// Determine if we need to update the firmware or not
        /// </summary>
        public async Task<DeviceResponse<bool>> NeedsFirmwareUpdate()
        {
            var serverVersion = await GetServerVersion().ConfigureAwait(false);
            if (serverVersion.State != DeviceResponse.States.Success)
                return new DeviceResponse<bool>(serverVersion.State, false);

            // With no known local version, this reports that no update is needed rather than
            // forcing one.
            if (localFirmwareVersion == null)
                return new DeviceResponse<bool>(DeviceResponse.States.Success, false);

            // Any difference counts, so a device running newer firmware than the server is also
            // offered an update.
            return new DeviceResponse<bool>(DeviceResponse.States.Success, localFirmwareVersion != serverVersion.Info);
        }

        /// <summary>
        /// Update the firmware on the controller returning success or failure, and optionally updating progress along the way
        /// </summary>
        /// <param name="progress">Progress reporter; sends its payload as an integer percentage</param>
        /// <returns>Success or a fail state</returns>
        public async Task<DeviceResponse> UpdateFirmware(IProgress<int> progress, CancellationToken cancellation, bool hitServer = true)
        {
            //Get the number of the non-running bank
            byte bankNumber = 0;
            try
            {
                // Command 0 is GET_BANK. Byte 2 of the reply is the bank that is not running, and
                // it selects which image file to fetch.
                var bank = await WriteControlPoint(UUID_FIRMWARE_CONTROL_POINT, new byte[1] { 0 }).ConfigureAwait(false);
                // Reading index 2 requires a reply of at least three bytes. A shorter reply
                // throws, and the catch below turns that into a disconnect.
                bankNumber = bank[2];
            }
            catch (Exception ex)
            {
                if (ex is BLEWriteTimeoutException bleEx)
                    bleEx.SendToAppCenter();
                else
                    Log.Error(ex, ex.Message);
                Disconnect();
                return new DeviceResponse(DeviceResponse.States.Disconnected);
            }
            
            //Get a local or server image for that bank number
            if (hitServer && !await firmwareDownload.GetServerFirmware(bankNumber, false).ConfigureAwait(false))
                return new DeviceResponse(DeviceResponse.States.Fail);

            //Get the firmware data from either the local file or the server
            string firmwarePath;
            // With hitServer false, the image comes from a local bank file and the server is never
            // asked, including in the short-file retry below.
            if (hitServer)
                firmwarePath = FirmwareDownload.MakeFilePath(bankNumber, firmwareDownload.LatestServerVersion);
            else
                firmwarePath = Files.GetFullPath($"bank{bankNumber}.bin");
            FileStream firmwareBin = File.OpenRead(firmwarePath);
            // Any image under ten 2048-byte pages (20480 bytes) is treated as truncated. The file
            // is fetched again from the server with the second argument set to true, then checked
            // once more.
            if (firmwareBin.Length < 2048 * 10)
            {
                //Try to clear it up by fetching the version from the server
                firmwareBin.Close();
                if (hitServer && !await firmwareDownload.GetServerFirmware(bankNumber, true).ConfigureAwait(false))
                    return new DeviceResponse(DeviceResponse.States.Fail);

                firmwareBin = File.OpenRead(firmwarePath);
                if (firmwareBin.Length < 2048 * 10)
                    return new DeviceResponse(DeviceResponse.States.Fail);
            }
            // Rounds up to whole pages and zero-pads the tail. For example, a 50000-byte image
            // becomes 25 pages, or 51200 bytes, with 1200 zero bytes at the end.
            int totalPages = (int)(Math.Ceiling(firmwareBin.Length / 2048.0));
            int totalBytes = totalPages * 2048;
            byte[] firmwareData = new byte[totalBytes];
            // Reads only the file's own length, so the padding stays zero. Both the page checksums
            // and the full-image checksum include that padding.
            await firmwareBin.ReadAsync(firmwareData, 0, (int)firmwareBin.Length).ConfigureAwait(false);
            firmwareBin.Close();

            int currentPage = 0;       //Current page index to tell the device to write to, to write the next data to
            int triesThisPage = 0;     //Number of attempts made on the current page
            int backoffCount = 0;      //Added to small pauses in between sends to keep us from overwriting
            while (currentPage < totalPages && !cancellation.IsCancellationRequested)
            {
                // The attempt limit of 10 written here matches the triesThisPage checks below.
                Log.Information($"Writing page {currentPage + 1} / {totalPages} (attempt {triesThisPage + 1} / {10})");

                //Reset the current page
                try
                {
                    // SET_PAGE tells the device which page the next data segments belong to. The
                    // page index is sent as a single byte.
                    await WriteControlPoint(UUID_FIRMWARE_CONTROL_POINT, new byte[2] { (byte)FirmwareUpdateCommands.SET_PAGE, (byte)currentPage }).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (ex is BLEWriteTimeoutException bleEx)
                        bleEx.SendToAppCenter();
                    else
                        Log.Error(ex, ex.Message);
                    // Only an exact TimeoutException retries SET_PAGE here. Any other exception
                    // falls through and uploads the page anyway, and the COMMIT_PAGE reply then
                    // decides whether the page counts.
                    if (ex.GetType() == new TimeoutException().GetType())
                    {
                        ++triesThisPage;
                        ++backoffCount;
                        if (triesThisPage >= 10)
                        {
                            Disconnect();
                            return new DeviceResponse(DeviceResponse.States.Disconnected);
                        }
                        // Retries SET_PAGE for the same page without uploading data, with a longer
                        // pause from the larger backoffCount.
                        continue;
                    }
                }

                //Upload the current page
                byte[] pageData = new byte[2048];
                // Copies one page from the padded buffer, so this copy never runs past the end,
                // even on the last page.
                Array.Copy(firmwareData, currentPage * 2048, pageData, 0, 2048);
                // 19-byte segments. 2048 / 19 rounds up to 108 sends per page.
                int segmentSize = 19;
                for (int i = 0; i < Math.Ceiling((decimal)2048 / segmentSize) && !cancellation.IsCancellationRequested; ++i)
                {
                    byte[] sendBytes = new byte[segmentSize];
                    int length = i * segmentSize;
                    // The last segment holds 2048 - 107 * 19 = 15 bytes of data. The other 4 bytes
                    // of the 19-byte buffer stay zero and are still sent.
                    Array.Copy(pageData, length, sendBytes, 0, length + segmentSize < 2048 ? segmentSize : 2048 - length);
                    // Each segment waits for both the write and a pause of 5 ms per backoff step.
                    // For example, after 4 failures each segment takes at least 20 ms. Write
                    // errors are swallowed here, so a lost segment only shows up as a failed page
                    // commit.
                    await Task.WhenAll(WriteCharacteristicNoExceptions(UUID_FIRMWARE_DATA, sendBytes), Task.Delay(5 * backoffCount)).ConfigureAwait(false);
                    
                    // Counts the bytes up to and including segment i, capped at the page size, so
                    // the last segment of the last page reports 100.
                    int downloaded = (i + 1) * segmentSize;
                    if (downloaded > 2048)
                        downloaded = 2048;
                    // Percentage of the padded total. For example, page 3 of 25 with 950 bytes
                    // sent gives 100 * (6144 + 950) / 51200 = 13.
                    progress?.Report(100 * (currentPage * 2048 + downloaded) / totalBytes);
                }
                if (cancellation.IsCancellationRequested)
                {
                    Disconnect();
                    return new DeviceResponse(DeviceResponse.States.Disconnected);
                }

                //Commit the page, which hashes the page and tells us if it's right
                var crc = new Crc16Ccitt(InitialCrcValue.NonZero2);
                var checksum = crc.ComputeChecksumBytes(pageData);
                bool pageSuccess = false;
                try
                {
                    // Sends the checksum with byte [1] first, then byte [0]. A reply byte [1] of 1
                    // means the device's hash of the page matched.
                    var pageResponse = await WriteControlPoint(UUID_FIRMWARE_CONTROL_POINT, new byte[] { (byte)FirmwareUpdateCommands.COMMIT_PAGE, checksum[1], checksum[0] }).ConfigureAwait(false);
                    pageSuccess = pageResponse[1] == 1;
                }
                catch (Exception ex)
                {
                    if (ex is BLEWriteTimeoutException bleEx)
                        bleEx.SendToAppCenter();
                    else
                        Log.Error(ex, ex.Message);
                }
                // A timed-out or mismatched commit is not fatal. The same page is uploaded again
                // with more backoff, until 10 attempts.
                if (pageSuccess)
                {
                    //If it's right, move us on to the next page to start the whole thing over
                    currentPage++;
                    triesThisPage = 0;
                }
                else
                {
                    //All the other exceptions and failures fall through to here
                    //If we've tried the maximum amount of times, exit and try again
                    //Otherwise we continue and just try uploading the page again
                    ++backoffCount;
                    // backoffCount is never reset, so pauses keep growing across pages for the
                    // rest of the update.
                    if (++triesThisPage >= 10)
                    {
                        Disconnect();
                        return new DeviceResponse(DeviceResponse.States.Disconnected);
                    }
                }
            }
            // Covers a cancellation seen by the loop condition between pages, where no disconnect
            // has happened yet.
            if (cancellation.IsCancellationRequested)
            {
                Disconnect();
                return new DeviceResponse(DeviceResponse.States.Disconnected);
            }

            //Commit the update itself, causing the device to restart with the new firmware...
            //In firmware 2.9.0+ we also pass the checksum of the whole image and its length
            var fullCRC = new Crc16Ccitt(InitialCrcValue.NonZero2);
            // The whole-image checksum covers the zero-padded buffer, matching totalBytes sent
            // below.
            var fullChecksum = fullCRC.ComputeChecksumBytes(firmwareData);
            byte[] response = new byte[0];
            try
            {
                // Older firmware takes a bare COMMIT_UPDATE. With a null localFirmwareVersion, the
                // result depends on the comparison operator of DeviceFirmwareVersion.
                if (localFirmwareVersion < FileCRCIntroduced)
                    response = await WriteControlPoint(UUID_FIRMWARE_CONTROL_POINT, new byte[1] { (byte)FirmwareUpdateCommands.COMMIT_UPDATE }).ConfigureAwait(false);
                else
                    response = await WriteControlPoint(UUID_FIRMWARE_CONTROL_POINT, new byte[] { (byte)FirmwareUpdateCommands.COMMIT_UPDATE, fullChecksum[1], fullChecksum[0], (byte)(totalBytes >> 24), (byte)(totalBytes >> 16), (byte)(totalBytes >> 8), (byte)(totalBytes) }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                //Only FW 2.9.2 we know is take-it-or-leave-it clean: the device reboots and doesn't send
                if (localFirmwareVersion > new DeviceFirmwareVersion(new Version(2, 9, 2)))
                {
                    // For firmware above 2.9.2 an error here is reported and treated as a
                    // disconnect. For 2.9.2 and below it is swallowed, and the result is decided
                    // below.
                    if (ex is BLEWriteTimeoutException bleEx)
                        bleEx.SendToAppCenter();
                    else
                        Log.Error(ex, ex.Message);
                    Disconnect();
                    return new DeviceResponse(DeviceResponse.States.Disconnected);
                }
            }
            // A reply byte [1] of 1 is an explicit success. If nothing arrived, the empty array
            // fails this test.
            if (response.Length > 1 && response[1] == 1)
                return new DeviceResponse(DeviceResponse.States.Success);
            else if (localFirmwareVersion > new DeviceFirmwareVersion(new Version(2, 9, 2)))
            {
                //fw2.9.2 returns a state 0 with success, greater versions don't return anything and shutdown
                Disconnect();
                return new DeviceResponse(DeviceResponse.States.Disconnected);
            }
            // Firmware at or below 2.9.2 reaches here even with no reply or a non-1 status, and
            // that is reported as Success.
            return new DeviceResponse(DeviceResponse.States.Success);
        }

        /// <summary>
        /// Connect to the BLE device and then collect the services and characteristics expected for control
        /// </summary>
        public void Connect(HeadUnitValues initialValues)
        {
            try
            {
                lock (bleDeviceLock)
                {
                    if (bleDevice == null)
                        return;
                    // Notifications are enabled only for this service's characteristics. The
                    // characteristic is published to gattCharacteristics after that, so writes
                    // waiting on it start only once its notifications are on.
                    disposables.Add(bleDevice.WhenAnyCharacteristicDiscovered().Subscribe(async characteristic =>
                    {
                        if (characteristic.CanNotifyOrIndicate() && characteristic.Service.Uuid == UUID_LB_SERVICE)
                        {
                            await characteristic.EnableNotifications(true);
                        }

                        gattCharacteristics.OnNext(characteristic);

                        if (characteristic.Uuid == UUID_DATA_LOAD_RECEIVE)
                        {
                            // Subscriptions made here are not added to disposables, so they
                            // outlive Disconnect.
                            characteristic.WhenNotificationReceived().Subscribe(OnReceiveResults);
                        }

                        if (characteristic.Uuid == UUID_TIME_SYNC_RECEIVE)
                        {
                            characteristic.WhenNotificationReceived().Subscribe(syncMessages);
                        }
                    }));

                    // Runs setup on every connected signal, so a reconnect sends the values again
                    // and starts another keepalive loop.
                    disposables.Add(bleDevice.WhenConnected().Subscribe(async x => {
                        await InitialSetup(initialValues).ConfigureAwait(false);
                        KeepAlive();
                    }));

                    // Called inside the lock after both subscriptions exist, so neither discovery
                    // nor the connected signal can be missed.
                    bleDevice.Connect();
                }
            }
            catch (TaskCanceledException)
            {
                //Don't do anything: we're closing
            }
        }

        /// <summary>
        /// Optional event that fires if the connection handshake fails for some reason
        /// </summary>
        public event EventHandler<Exception> OnConnectionFailed;

        /// <summary>
        /// Stops the results loop as well as the connection, and raises OnDisconnectEvent on every
        /// call.
        /// </summary>
        public void Disconnect()
        {
            lock(bleDeviceLock)
            {
                // Raised while still holding bleDeviceLock, so handlers that write to the device
                // run while the lock is held.
                bleDevice?.CancelConnection();
                resultsCancellation?.Cancel();
                runningResultsLoop = false;
                foreach (var disposable in disposables)
                    disposable.Dispose();
                OnDisconnectEvent?.Invoke(this, null);
            }
        }

        public event System.EventHandler OnDisconnectEvent;

        /// <summary>
        /// Do a keepalive that keeps send a config with values that aren't important, 
        /// so we don't get a BLE disconnect after a period of time
        /// </summary>
        private async void KeepAlive()
        {
            // Runs until one keepalive write fails. Nothing else stops it.
            while (true)
            {
                //Do a semi-important change, to check the BLE response and disconnect if needed
                Log.Debug("Send keepalive");
                var response = new DeviceResponse(DeviceResponse.States.Fail);
                try
                {
                    // Sends the cached lane time again, so the device state does not change. A
                    // timeout here ends the loop.
                    response = await SetLaneTime(unitValues.LaneTimeLength).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (ex is BLEWriteTimeoutException bleEx)
                        bleEx.SendToAppCenter();
                    else
                        Log.Error(ex, ex.Message);
                }
                if (response.State != DeviceResponse.States.Success)
                    //This will throw an exception to be logged, but since we're already disconnected we need to abort
                    break;
                // Keepalive period of 15 seconds.
                await Task.Delay(TimeSpan.FromSeconds(15.0)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Command the device to a lane animation time length
        /// </summary>
        private async Task<DeviceResponse> SetLaneTime(ushort timeLength)
        {
            // Cached before writing, so the cache holds the new value even if the write fails.
            unitValues.LaneTimeLength = timeLength;
            return await WriteCharacteristic(UUID_ANIMATION_SPEED, unitValues.LaneTimeLength.GetBytesLittleEndian()).ConfigureAwait(false);
        }

        /// <summary>
        /// Send the force thresholds to the device; disconnects if the write fails
        /// </summary>
        /// <returns>Success or failure depending on write response</returns>
        public async Task<DeviceResponse> SetForceThresholds(int[] thresholds)
        {
            // Exactly six thresholds, one per pad. Each is cut to its low byte when sent.
            if (thresholds.Length != 6)
                return new DeviceResponse(DeviceResponse.States.Fail);  //Shouldn't happen: developer issue

            //Cache the current settings in case we need them later for device handoff to new firmware
            unitValues.PuckThresholds = thresholds;

            try
            {
                // Command 7, sub-command 1, then the six thresholds. A reply byte [1] of 1 means
                // the device accepted them.
                var response = await WriteControlPoint(UUID_LB_CONTROL_PT, new byte[8] { 7, 1, (byte)thresholds[0], (byte)thresholds[1], (byte)thresholds[2], (byte)thresholds[3], (byte)thresholds[4], (byte)thresholds[5] }).ConfigureAwait(false);
                if (response[1] == 1)
                {
                    return new DeviceResponse(DeviceResponse.States.Success);
                }
                Disconnect();
                return new DeviceResponse(DeviceResponse.States.Disconnected);
            }
            catch (Exception ex)
            {
                if (ex is BLEWriteTimeoutException bleEx)
                    bleEx.SendToAppCenter();
                else
                    Log.Error(ex, ex.Message);
            }
            Disconnect();
            return new DeviceResponse(DeviceResponse.States.Disconnected);
        }

        /// <summary>
        /// Get the pad that the device wants to connect to; for local bluetooth
        /// </summary>
        public int PadToConnect
        {
            get
            {
                // Byte 6 of the manufacturer data holds the pad number. 255 means none is
                // advertised.
                byte[] data = initialScanResult.AdvertisementData.ManufacturerData;
                if (data == null)
                    return 255;
                if (data.Length < 7)
                    return 255;
                return data[6];
            }
        }

        /// <summary>
        /// Return if the connected device is using only the manufacturer data to connect to pucks
        /// </summary>
        public bool IsLegacy
        {
            get
            {
                // Legacy means the manufacturer data is present but empty. A null value counts as
                // not legacy.
                return initialScanResult.AdvertisementData.ManufacturerData != null && initialScanResult.AdvertisementData.ManufacturerData.Length == 0;
            }
        }

        /// <summary>
        /// Return the serial number to display for it, or zero if not present; FW 2.7.3+
        /// </summary>
        public int SerialNumber
        {
            get
            {
                var data = initialScanResult.AdvertisementData.ManufacturerData;
                if (data == null || data.Length < 6)
                    return 0;
                // Takes the four bytes that end one before the last, in the byte order of
                // BitConverter. For data of length 10, those are bytes 5 to 8.
                return BitConverter.ToInt32(new byte[] { data[data.Length - 5], data[data.Length - 4], data[data.Length - 3], data[data.Length - 2], }, 0);
            }
        }

        /// <summary>
        /// Send a write command to the BLE library and signal to Galnovik that it's done
        /// </summary>
        /// <param name="characteristic">The characteristic object to write to</param>
        /// <param name="value">The bytes to write as a funciton so we only allocate them at the last second</param>
        /// <returns>A success or state so we know what send information to Galnovik</returns>
        private BehaviorSubject<DeviceResponse> SendWriteToLibrary(IGattCharacteristic characteristic, Func<bool, byte[]> value)
        {
            // Checked once before taking the lock and again inside it, because the device can drop
            // while this waits for the lock.
            if (!bleDevice.IsConnected())
            {
                Disconnect();
                return new BehaviorSubject<DeviceResponse>(new DeviceResponse(DeviceResponse.States.Disconnected));
            }
            lock (bleDeviceLock)
            {
                if (!bleDevice.IsConnected())
                {
                    Disconnect();
                    return new BehaviorSubject<DeviceResponse>(new DeviceResponse(DeviceResponse.States.Disconnected));
                }
                // A null from the probe call skips the write and still reports Success. The
                // argument false is then used to get the bytes that are actually sent.
                var valBefore = value.Invoke(true);
                if (valBefore != null)
                {
                    // Writes without response whenever the characteristic allows it. The blocking
                    // Wait keeps the lock held until the library finishes.
                    if (characteristic.CanWriteWithoutResponse())
                        characteristic.WriteWithoutResponse(value.Invoke(false)).Wait();
                    else
                        characteristic.Write(value.Invoke(false)).Wait();
                }
            }
            return new BehaviorSubject<DeviceResponse>(new DeviceResponse(DeviceResponse.States.Success));
        }

        /// <summary>
        /// Write a value with response to an attribute
        /// </summary>
        private async Task<byte[]> WriteControlPoint(Guid controlPointUUID, byte[] value, int retry = 0)
        {
            // Subscribes to notifications before writing, and into a ReplaySubject, so a reply
            // that arrives before the await below is not lost.
            var characteristic = await gattCharacteristics.FirstAsync(x => x.Uuid == controlPointUUID);
            var resultLock = new ReplaySubject<byte[]>();
            var sub = characteristic.WhenNotificationReceived().Select(x => x.Data).Subscribe(resultLock);
            try
            {
                await WriteCharacteristic(characteristic, x => value).ConfigureAwait(false);
                // Takes the first notification, or throws BLEWriteTimeoutException after 5
                // seconds. The first notification is taken whatever its content, so an unrelated
                // notification is returned as the reply.
                return await resultLock.Amb(Observable.Timeout<byte[]>(Observable.Never<byte[]>(), TimeSpan.FromMilliseconds(5000), Observable.Throw<byte[]>(new BLEWriteTimeoutException($"Write control point {controlPointUUID} was not acknowledged within the time limit.", value)))).FirstAsync();
            } catch (Exception)
            {
                // Any failure, including the timeout, is retried once with the same bytes. The
                // second failure goes to the caller.
                if (retry == 0)
                    return await WriteControlPoint(controlPointUUID, value, ++retry);
                else
                    throw;
            } finally
            {
                // The finally block runs for each attempt, so every attempt removes its own
                // notification subscription.
                sub.Dispose();
            }
        }

        /// <summary>
        /// Same as a normal write, but does all the exception handling for us
        /// </summary>
        private async Task<DeviceResponse> WriteCharacteristicNoExceptions(Guid characteristicUUID, byte[] value)
        {
            try
            {
                // No ConfigureAwait(false) here, unlike the other awaits in this class.
                return await WriteCharacteristic(characteristicUUID, value);
            }
            catch (Exception ex)
            {
                if (ex is BLEWriteTimeoutException bleEx)
                    bleEx.SendToAppCenter();
                else
                    Log.Error(ex, ex.Message);
            }
            return new DeviceResponse(DeviceResponse.States.Fail);
        }

        /// <summary>
        /// Write a characteristic from its UUID
        /// </summary>
        private async Task<DeviceResponse> WriteCharacteristic(Guid characteristicUUID, byte[] value)
        {
            var characteristic = await gattCharacteristics.FirstAsync(x => x.Uuid == characteristicUUID);
            return await WriteCharacteristic(characteristic, x => value).ConfigureAwait(false);
        }

        /// <summary>
        /// Write a characteristic from its UUID, passing in a function for the bytes so we don't allocate them until ready to be awaited
        /// </summary>
        private async Task<DeviceResponse> WriteCharacteristic(Guid characteristicUUID, Func<bool, byte[]> value)
        {
            var characteristic = await gattCharacteristics.FirstAsync(x => x.Uuid == characteristicUUID);
            return await WriteCharacteristic(characteristic, value).ConfigureAwait(false);
        }


        /// <summary>
        /// Runs the blocking library write off the caller's thread, then puts the same 5-second
        /// acknowledgement limit on the result.
        /// </summary>
        private async Task<DeviceResponse> WriteCharacteristic(IGattCharacteristic characteristic, Func<bool, byte[]> value, int retry = 0)
        {
            BehaviorSubject<DeviceResponse> result = await Task.Run(async () =>
            {
                try
                {
                    return SendWriteToLibrary(characteristic, value);
                }
                catch (Exception ex)
                {
                    var nextObj = characteristic;
                    // Write-without-response failures retry recursively, up to retryCount (10000)
                    // times.
                    if (characteristic.CanWriteWithoutResponse() && retry < retryCount)
                    {
                        if (logResults)
                            Log.Debug($"[Turner, Feeney] Failed a WriteWithoutResponse, initiating retry #{retry + 1}");
                        //Wait for a data load char to come available after succussful retry
                        if (nextObj != await gattCharacteristics.FirstAsync(x => x.Uuid == UUID_FIRMWARE_DATA))
                        {
                            lock (bleDeviceLock)
                            {
                                Task.Delay(100).Wait();   //Makes resends more stable
                            }
                        }
                        return new BehaviorSubject<DeviceResponse>(await WriteCharacteristic(characteristic, value, retry + 1));
                    }
                    // After retries run out, firmware data writes report Disconnected without
                    // actually disconnecting. The device then rejects the page at commit.
                    if (nextObj != await gattCharacteristics.FirstAsync(x => x.Uuid == UUID_FIRMWARE_DATA))
                    {
                        // A failure whose message contains "Failed to write characteristic - 133"
                        // does not disconnect. The result still reports Disconnected.
                        if (!ex.Message.Contains("Failed to write characteristic - 133"))
                        {
                            Log.Error(ex, ex.Message);
                            Disconnect();
                        }
                    }
                    return new BehaviorSubject<DeviceResponse>(new DeviceResponse(DeviceResponse.States.Disconnected));
                }
            }).ConfigureAwait(false);
            // The result subject already holds a value, so the timeout branch only wins if that
            // value cannot be read first.
            return await result
                .Amb(Observable.Timeout<DeviceResponse>(Observable.Never<DeviceResponse>(), TimeSpan.FromMilliseconds(5000), Observable.Throw<DeviceResponse>(new BLEWriteTimeoutException("Write characteristic was not acknowledged within the time limit.", value?.Invoke(false)))))
                .FirstAsync();
        }

        public Task<DeviceResponse<NoteCollection>> StartPunchTrack(Func<uint> getGameplayMS)
        {
            return EnterPlaymode(false, getGameplayMS);
        }

        public Task<DeviceResponse<NoteCollection>> StartFreestyle(Func<uint> getGameplayMS)
        {
            return EnterPlaymode(true, getGameplayMS);
        }

        /// <summary>
        /// Force the device into playback mode so we can get sync pings and send it records while running a track
        /// </summary>
        private async Task<DeviceResponse<NoteCollection>> EnterPlaymode(bool allGreen, Func<uint> getGameplayMS)
        {
            //Control point 4 enters playback mode
            //First byte = byte-coded bool for "all green mode"
            //Second byte = version number for what parameters we support
            //    2 -> sync message time in milliseconds for PC round-trip compensation
            try
            {
                // Command 4 with the all-green flag and parameter version 2. The reply is awaited,
                // but its content is not checked.
                await WriteControlPoint(UUID_LB_CONTROL_PT, new byte[3] { 4, (byte)(allGreen ? 1 : 0), 2 }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (ex is BLEWriteTimeoutException bleEx)
                    bleEx.SendToAppCenter();
                else
                    Log.Error(ex, ex.Message);
                Disconnect();
                return new DeviceResponse<NoteCollection>(DeviceResponse.States.Disconnected, results);
            }
            
            //If we're using the upload system, have it all (re)start if needed
            if (!runningResultsLoop)
            {
                // Starts the results loop with no track. This creates resultsCancellation, which
                // the sync setup below needs.
                var uploadResponse = await UploadTrack(null, null, default(CancellationToken)).ConfigureAwait(false);
                if (uploadResponse.State != DeviceResponse.States.Success)
                    return new DeviceResponse<NoteCollection>(uploadResponse.State, results);
            }

            try
            {
                //Start playback
                //This starts us sending periodic old time messages to Teensy for sync purposes
                var playbackResponse = await WriteCharacteristic(UUID_PLAYBACK_STATUS, new byte[1] { 1 }).ConfigureAwait(false);
                if (playbackResponse.State != DeviceResponse.States.Success)
                    return new DeviceResponse<NoteCollection>(playbackResponse.State, results);
            }
            catch (Exception ex)
            {
                if (ex is BLEWriteTimeoutException bleEx)
                    bleEx.SendToAppCenter();
                else
                    Log.Error(ex, ex.Message);
                Disconnect();
                return new DeviceResponse<NoteCollection>(DeviceResponse.States.Disconnected, results);
            }

            // Sync stops together with the results loop, because both use the same cancellation
            // source.
            SyncTimes sync = new SyncTimes(getGameplayMS, resultsCancellation.Token);
            //Set up sync timer
            sync.Subscribe(async (data) => { 
                try
                {
                    // The message generator is passed as a function, so the timestamp is read only
                    // when the write actually sends.
                    await WriteCharacteristic(UUID_TIME_SYNC_SEND, sync.GenerateSyncMessage).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (ex is BLEWriteTimeoutException bleEx)
                        bleEx.SendToAppCenter();
                    else
                        Log.Error(ex, ex.Message);
                }
            });
            // Each call adds another subscriber to syncMessages, and none of them are removed.
            syncMessages.Subscribe(sync);

            return new DeviceResponse<NoteCollection>(DeviceResponse.States.Success, results);
        }

        /// <summary>
        /// Control the menu mode
        /// Requires the base menu colors as well as upload task
        /// </summary>
        public async Task<DeviceResponse<NoteCollection>> StartMenu(PuckColor[] colors)
        {
            if (colors.Length != 6)
                return new DeviceResponse<NoteCollection>(DeviceResponse.States.Fail, results);  //Shouldn't happen: developer issue

            // 20 bytes: command 8, mode 1, then six RGB triples (2 + 6 * 3).
            byte[] menuCommand = new byte[20];
            menuCommand[0] = 8;
            menuCommand[1] = 1;
            int j = 2;
            for (int i = 0; i < 6; ++i)
            {
                var rgb = colors[i].ToHexBytes();
                menuCommand[j] = rgb[0];
                ++j;
                menuCommand[j] = rgb[1];
                ++j;
                menuCommand[j] = rgb[2];
                ++j;
            }

            //Start the menu
            try
            {
                // Only the acknowledgement matters here. The reply content is ignored.
                await WriteControlPoint(UUID_LB_CONTROL_PT, menuCommand).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (ex is BLEWriteTimeoutException bleEx)
                    bleEx.SendToAppCenter();
                else
                    Log.Error(ex, ex.Message);
                Disconnect();
                return new DeviceResponse<NoteCollection>(DeviceResponse.States.Disconnected, results);
            }

            //If we're using the upload system, have it all (re)start if needed
            if (!runningResultsLoop)
            {
                var uploadResponse = await UploadTrack(null, null, default(CancellationToken)).ConfigureAwait(false);
                if (uploadResponse.State != DeviceResponse.States.Success)
                    return new DeviceResponse<NoteCollection>(uploadResponse.State, results);
            }

            return new DeviceResponse<NoteCollection>(DeviceResponse.States.Success, results);
        }

        /// <summary>
        /// Put the controller back into idle state and return success of the command
        /// </summary>
        public async Task<DeviceResponse> Idle()
        {
            //Make sure the track upload stuff can stop
            resultsCancellation?.Cancel();
            // Cleared before the writes, so a later StartMenu or EnterPlaymode restarts uploads,
            // even if the idle commands below fail.
            runningResultsLoop = false;

            //Stop any continuous playback activity
            try
            {
                // Playback status 0 stops playback. A failure returns at once, and the idle
                // command is not sent.
                var returnState = await WriteCharacteristic(UUID_PLAYBACK_STATUS, new byte[1] { 0 }).ConfigureAwait(false);
                if (returnState.State != DeviceResponse.States.Success)
                    return returnState;
            }
            catch (Exception ex)
            {
                if (ex is BLEWriteTimeoutException bleEx)
                    bleEx.SendToAppCenter();
                else
                    Log.Error(ex, ex.Message);
                Disconnect();
                return new DeviceResponse(DeviceResponse.States.Disconnected);
            }

            //Force a switch back to idle mode (menu without uploads)
            try
            {
                // Command 8, mode 0: menu without uploads.
                await WriteControlPoint(UUID_LB_CONTROL_PT, new byte[2] { 8, 0 }).ConfigureAwait(false);
                return new DeviceResponse(DeviceResponse.States.Success);
            }
            catch (Exception ex)
            {
                if (ex is BLEWriteTimeoutException bleEx)
                    bleEx.SendToAppCenter();
                else
                    Log.Error(ex, ex.Message);
                Disconnect();
                return new DeviceResponse(DeviceResponse.States.Disconnected);
            }
        }

        //Used for track upload and downloads - no longer use the traditional upload/download for download since that seems to drop packets
        private uint nextSendIndex = 0;
        /// <summary>
        /// Replaced by every UploadTrack. Callers that hold an earlier collection stop receiving
        /// results.
        /// </summary>
        private NoteCollection results;
        private bool runningResultsLoop;
        IProgress<LoadProgress> uploadProgress;
        int totalUpload;
        CancellationTokenSource resultsCancellation;
        bool logResults = false;

        /// <summary>
        /// Upload the track associated with the current gameValues instance (pass null for it to idle) and keep it available for update as things are played
        /// </summary>
        /// <param name="data">Upload the whole track, if supplied</param>
        public async Task<DeviceResponse<NoteCollection>> UploadTrack(IList<Note> data, IProgress<LoadProgress> uploadProgress, CancellationToken cancellation, int difficulty = 0)
        {
            // Resets all upload state and replaces the cancellation source. The old source is
            // cancelled first, so an earlier results loop stops.
            await Task.Run(() =>
            {
                resultsCancellation?.Cancel();
                resultsCancellation = new CancellationTokenSource();
                runningResultsLoop = true;
                nextSendIndex = 0;
                results = new NoteCollection();
                this.uploadProgress = uploadProgress;
                if (data != null)
                    totalUpload = data.Count;
                else
                    totalUpload = 0;
            }).ConfigureAwait(false);

            //Set upload mode for us
            try
            {
                // Command 5, 0 sets upload mode. It is sent as a plain write, without waiting for
                // a notification.
                var getUploadMode = await WriteCharacteristic(UUID_LB_CONTROL_PT, new byte[2] { 5, 0 }).ConfigureAwait(false);
                if (getUploadMode.State != DeviceResponse.States.Success)
                    return new DeviceResponse<NoteCollection>(getUploadMode.State, results);
                //Also use this as a handoff point to convey the difficulty-based lane time and send it to the device
                var setLaneTime = await SetLaneTime(HeadUnitValues.LaneTimeFromDifficulty(difficulty)).ConfigureAwait(false);
                if (setLaneTime.State != DeviceResponse.States.Success)
                    return new DeviceResponse<NoteCollection>(setLaneTime.State, results);
            }
            catch (Exception ex)
            {
                if (ex is BLEWriteTimeoutException bleEx)
                    bleEx.SendToAppCenter();
                else
                    Log.Error(ex, ex.Message);
                Disconnect();
                return new DeviceResponse<NoteCollection>(DeviceResponse.States.Disconnected, results);
            }

            //Start background keepalive and upload, if there is an upload
            ResultsLoop(data, resultsCancellation.Token, cancellation);

            return new DeviceResponse<NoteCollection>(DeviceResponse.States.Success, results);
        }

        private async void ResultsLoop(IList<Note> data, CancellationToken resultsCancel, CancellationToken uploadCancel)
        {
            //Opportunistic loops that are fire and forget
            while (!resultsCancel.IsCancellationRequested && !uploadCancel.IsCancellationRequested)      //Full track arrives as one, and then get results are read off until paused or finished
            {
                try
                {
                    // nextSendIndex can also be moved by OnReceiveResults, which lets the device
                    // request notes again from an earlier index.
                    if (data != null && nextSendIndex < data.Count)
                    {
                        var packet = new NotePacket(data, nextSendIndex, results.NoteCount);
                        if (logResults)
                        {
                            // Byte 4 of the packet holds the count of note entries it carries.
                            var carryout = packet.Bytes()[4];
                            Log.Debug($"[Turner, Feeney] Sending packet index {nextSendIndex} with {carryout} note entries.");
                        }
                        await WriteCharacteristic(UUID_DATA_LOAD_SEND, packet.Bytes()).ConfigureAwait(false);
                        // TwoEntries true means two notes were sent, false means one, and null
                        // means none, so the index does not move.
                        if (packet.TwoEntries == true)
                            nextSendIndex += 2;
                        else if (packet.TwoEntries != null)
                            nextSendIndex += 1;
                        // Notes are paced 100 ms apart. Once all notes are sent, empty packets go
                        // every 250 ms to keep the device asking for results.
                        await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
                    }
                    else
                    {
                        //Once we've reached the end of the file, send empty packets occasionally regardless of result queries to sync the Teensy and ask for more-results
                        if (logResults)
                            Log.Debug($"[Turner, Feeney] Sending packet index {nextSendIndex} with no further note entries.");
                        // The packet carries the count of results received so far, so the device
                        // knows which hits to send next.
                        var packet = new NotePacket(null, nextSendIndex, results.NoteCount);
                        await WriteCharacteristic(UUID_DATA_LOAD_SEND, packet.Bytes()).ConfigureAwait(false);
                        await Task.Delay(TimeSpan.FromMilliseconds(250)).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged, and the loop goes on without a pause.
                    if (ex is BLEWriteTimeoutException bleEx)
                        bleEx.SendToAppCenter();
                    else
                        Log.Error(ex, ex.Message);
                }
            }
        }

        private void OnReceiveResults(CharacteristicGattResult result)
        {
            var packet = new NotePacket(result.Data);
            // Packets with entries are dropped if no upload has started yet. The resend index
            // below is still applied.
            if (packet.TwoEntries != null)
            {
                if (results == null)
                    return;
                results.QueueAdd(packet.EntryA);
                if (packet.TwoEntries == true)
                    results.QueueAdd(packet.EntryB);
            }
            // The device's lowest missing index replaces the local send position. This can move it
            // back, and those notes are sent again.
            nextSendIndex = packet.LowestMissingIndex;
            uploadProgress?.Report(new LoadProgress((int)nextSendIndex, totalUpload));
        }
    }
}
