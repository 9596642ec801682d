/*
 * Finds sensor units over Bluetooth LE, connects one per side (left or right), republishes their
 * punch and battery events as observables, and flashes firmware onto a unit. The adapter is
 * obtained on a background task once permissions are granted, and the scan pipeline waits on that
 * task before scanning. Scan results are filtered by advertised name, added to ScannedDevices once
 * per Uuid and announced through DeviceDetected. Connect hooks a device's connect and disconnect
 * events; on connect its punch and battery events are wired in and it is pushed into the left or
 * right subject, which the constructor mirrors into ConnectedLeft and ConnectedRight.
 */
using Plugin.BluetoothLE;
using Galnovik.Services.HeadUnit.Data;
using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Reactive.Threading.Tasks;
using System.Linq;
using Serilog;
using System.Reactive.Subjects;
using Galnovik.Services.HeadUnit.Firmware;

namespace Galnovik.Services.HeadUnit
{
    internal class GOTransportBLE : IGOTransport
    {
        #region private_state
        private Plugin.BluetoothLE.IAdapter Adapter;
        private readonly Task adapterReady;
        private IObservable<IScanResult> scanResults;
        private IDisposable scanSubscription;
        /// <summary>
        /// Hold the current device for each side, with null meaning none; a BehaviorSubject gives
        /// each new subscriber the current value at once.
        /// </summary>
        readonly BehaviorSubject<IGalnovikGO> connectedLeft = new BehaviorSubject<IGalnovikGO>(null);
        readonly BehaviorSubject<IGalnovikGO> connectedRight = new BehaviorSubject<IGalnovikGO>(null);
        #endregion private_state
        #region public_properties
        public bool IsScanning { get; private set; }
        public Galnovik.Services.HeadUnit.Firmware.DeviceFirmwareVersion ServerVersion { get => GalnovikGOBLE.FirmwareDownload.LatestServerVersion; }
        /// <summary>
        /// Any chirality other than 'L' selects the right side, and the returned stream emits the
        /// present state immediately.
        /// </summary>
        public IObservable<bool> OnConnected(char chirality) => chirality == 'L' ? connectedLeft.Select(x => x != null) : connectedRight.Select(x => x != null);
        public System.Collections.ObjectModel.ObservableCollection<IGalnovikGO> ScannedDevices { get => scannedDevices; }
        public IGalnovikGO ConnectedLeft { get; private set; }
        public IGalnovikGO ConnectedRight { get; private set; }
        /// <summary>
        /// Counts the sides that hold a device, so the result is 0, 1 or 2.
        /// </summary>
        public int Connected { get { int retVal = 0; if (ConnectedLeft != null) retVal++; if (ConnectedRight != null) retVal++; return retVal; } }
        public IObservable<int> OnBatteryLeft { get => batteryLeft; }
        public IObservable<int> OnBatteryRight { get => batteryRight; }
        #endregion public_properties
        private System.Collections.ObjectModel.ObservableCollection<IGalnovikGO> scannedDevices = new System.Collections.ObjectModel.ObservableCollection<IGalnovikGO>();
        /// <summary>
        /// Battery streams start at -1 and keep that value until a connected device reports a
        /// level.
        /// </summary>
        private readonly BehaviorSubject<int> batteryLeft = new BehaviorSubject<int>(-1);
        private readonly BehaviorSubject<int> batteryRight = new BehaviorSubject<int>(-1);
        private List<IDisposable> disposables = new List<IDisposable>();
        /// <summary>
        /// Guards StartScan and StopScan so IsScanning and scanSubscription are changed together.
        /// </summary>
        private object scanStateLock = new object();

        public GOTransportBLE(IPermissionService permissionService)
        {
            // The adapter is set on a background task after permissions are granted, so Adapter
            // stays null until that completes and scans wait for that task first.
            adapterReady = Task.Run(async () =>
            {
                await permissionService.EnsureBluetoothPermissions();

                Adapter = CrossBleAdapter.Current;
                Serilog.Log.Information("BLE Adpater: " + Adapter.Status.ToString());
            });

            // Mirror each subject into its property; because a BehaviorSubject replays its value
            // on subscribe, both properties start as null.
            disposables.Add(connectedLeft.Subscribe((device) =>
            {
                ConnectedLeft = device;
            }));

            disposables.Add(connectedRight.Subscribe((device) =>
            {
                ConnectedRight = device;
            }));

        }
        #region IGOTransport_methods
        public void StartScan()
        {
            lock(scanStateLock)
            {
                if (!IsScanning)
                {
                    ScanConfig config = new ScanConfig();
                    config.ScanType = BleScanType.LowLatency;
                    // FromAsync on adapterReady holds the scan back until the background task has
                    // set Adapter, so Scan is never called on a null adapter.
                    scanResults = Observable.FromAsync(() => adapterReady).SelectMany(_ => Adapter.Scan(config));
                    scanSubscription = scanResults.Subscribe(result =>
                    {
                        OnScanResultReceived(result);
                    });
                }

                // Set even when a scan was already running, in which case the call changes
                // nothing.
                IsScanning = true;
            }
        }

        public void StopScan()
        {
            lock(scanStateLock)
            {
                // Adapter is still null if this runs before the setup task finishes; disposing the
                // subscription then drops the pending scan.
                Adapter?.StopScan();
                scanSubscription?.Dispose();
                IsScanning = false;
            }
        }

        public event EventHandler<IGalnovikGO> DeviceDetected;
        protected virtual void OnDeviceDetected(IGalnovikGO detected)
        {
            // Copying the delegate first keeps a handler removed between the check and the call
            // from causing a null invocation.
            EventHandler<IGalnovikGO> handler = DeviceDetected;
            if (handler != null)
            {
                handler(this, detected);
            }
        }
        private void OnScanResultReceived(IScanResult result)
        {
            // Results without a device or device name are dropped before the advertised local name
            // is tested.
            if (result == null) return;
            if (result.Device == null) return;
            if (result.Device.Name == null) return;
            // GO units
            try
            {
                // Only advertisements whose local name starts with one of these two prefixes are
                // kept.
                if (result.AdvertisementData?.LocalName?.StartsWith("BX100") == true || result.AdvertisementData?.LocalName?.StartsWith("LB Go") == true)
                {
                    {
                        // The list itself is the lock: GOConnect removes a connected sensor from it.
                        lock(ScannedDevices)
                        {
                            // Deduplicating by Uuid means a device seen many times during one scan
                            // is added and announced only once.
                            if (!ScannedDevices.ContainsID(result.Device.Uuid))
                            {
                                // Any FormatException raised in this block discards the result
                                // without adding a device.
                                var newDevice = new GalnovikGOBLE(result);
                                ScannedDevices.Add(newDevice);
                                OnDeviceDetected(newDevice);
                            }
                        }
                    }
                }
            }
            catch (FormatException _) { return; }

        }
        public void Connect(IGalnovikGO target)
        {
            // Handlers are attached before ConnectInternal so a connect event raised during that
            // call is not missed.
            target.OnConnectEvent += OnGOConnected;
            target.OnDisconnectEvent += OnGODisconnected;
            target.ConnectInternal();
        }

        void OnGOConnected(object target, EventArgs x)
        {
            if (target is IGalnovikGO go)
            {
                // The connect handler is removed after it fires, while the disconnect handler
                // stays until OnGODisconnected, so reconnecting a device requires calling Connect
                // again.
                go.OnConnectEvent -= OnGOConnected;
                go.OnPunchReceived += OnPunchIndicationReceived;
                go.OnPunchDataUpdate += OnPunchDataReceived;
                go.OnReceiveBatteryLevel += OnBatteryReceived;
                // A device whose Left flag is not true is treated as the right unit.
                if (go.Left == true)
                    connectedLeft.OnNext(go);
                else
                    connectedRight.OnNext(go);
            }
        }
        public void Disconnect(char chirality)
        {
            // A chirality other than 'L' or 'R', or a side with no device, does nothing.
            if (chirality == 'L') ConnectedLeft?.Disconnect();
            else if (chirality == 'R') ConnectedRight?.Disconnect();
        }
        void OnGODisconnected(object target, EventArgs x)
        {
            if (target is IGalnovikGO go)
            {
                // All four handlers are removed so a later Connect of the same device does not
                // subscribe twice; the battery streams keep their last reported level.
                go.OnPunchReceived -= OnPunchIndicationReceived;
                go.OnPunchDataUpdate -= OnPunchDataReceived;
                go.OnDisconnectEvent -= OnGODisconnected;
                go.OnReceiveBatteryLevel -= OnBatteryReceived;
                if (go.Left == true)
                {
                    connectedLeft.OnNext(null);
                }
                else
                {
                    connectedRight.OnNext(null);
                }
            }
        }
        readonly Subject<GOPunch> noteStream = new Subject<GOPunch>();
        public IObservable<GOPunch> NoteStream { get => noteStream; }
        private void OnPunchIndicationReceived(object sender, GOPunch punch)
        {
            // A plain Subject: punches reach only subscribers present when they arrive and are not
            // replayed.
            noteStream.OnNext(punch);
        }
        readonly Subject<GOPunch> noteUpdateStream = new Subject<GOPunch>();
        public IObservable<GOPunch> NoteUpdateStream { get => noteUpdateStream; }
        private void OnPunchDataReceived(object sender, GOPunch punch)
        {
            noteUpdateStream.OnNext(punch);
        }
        private void OnBatteryReceived(object target, int newLevel)
        {
            if (target is IGalnovikGO go)
            {
                if (go.Left)
                {
                    // The level is routed by the reporting device's Left flag, not by which side
                    // slot holds it.
                    batteryLeft.OnNext(newLevel);
                }
                else
                {
                    batteryRight.OnNext(newLevel);
                }
            }
        }
        public async Task<DeviceResponse> UpdateFirmware(IGalnovikGO target, IProgress<int> progress, CancellationToken cancellation, bool hitServer = true)
        {
            // With hitServer false the download is skipped and the already known
            // LatestServerVersion decides the file; with hitServer true and a failed download,
            // fail becomes true and a Fail response is returned.
            bool fail = hitServer;
            if (fail)
                fail = !(await GalnovikGOBLE.FirmwareDownload.GetServerFirmware(false).ConfigureAwait(false));

            if (fail)
            {
                return new DeviceResponse(DeviceResponse.States.Fail);
            }

            // The path is built before the target is checked, so a null target still needs the
            // server version to be known.
            string firmwarePath = GOFirmwareDownload.MakeFilePath(GalnovikGOBLE.FirmwareDownload.LatestServerVersion);

            if (target == null)
                return new DeviceResponse(DeviceResponse.States.Fail);   // no device to update


            // A unit not in DFU is rebooted and then replaced by whatever device the following
            // scan detects first.
            if (!target.DFUMode)
            {
                // get back into dfu 

                await target.RebootInDFU();

                target = await ConnectDFU(cancellation);
            }

            // The archive must contain app.bin and app.dat entries; the dat stream is passed to
            // UploadFirmware before the bin stream.
            using (var archive = ZipFile.OpenRead(firmwarePath))
            {
                var binZip = archive.GetEntry("app.bin");
                var datZip = archive.GetEntry("app.dat");

                using (var bin = binZip.Open())
                using (var dat = datZip.Open())
                {
                    await target.UploadFirmware(dat, bin, progress);
                }
            }
            return new DeviceResponse(DeviceResponse.States.Success);

        }

        private async Task<IGalnovikGO> ConnectDFU(CancellationToken cancellation)
        {
            IGalnovikGO retVal = null;
            // Replaying the last value means a detection that happens before FirstAsync subscribes
            // is still observed.
            var doneLoading = new ReplaySubject<bool>(1);
            EventHandler<IGalnovikGO> detectedHandler = (sender, args) =>
            {
                retVal = args;
                doneLoading.OnNext(true);
            };
            DeviceDetected += detectedHandler;
            // Only a Uuid not already in ScannedDevices raises DeviceDetected, so a device found
            // in an earlier scan does not end the wait.
            StartScan();

            // Cancelling the token makes the awaited task fail with a cancellation exception; the
            // finally block still stops the scan and detaches the handler.
            try
            {
                while (retVal == null)
                {
                    // The loop repeats until the detected handler has stored a device or the
                    // cancellation token is cancelled.
                    await doneLoading.FirstAsync().ToTask(cancellation);
                }
            }
            finally
            {
                StopScan();
                DeviceDetected -= detectedHandler;
            }
            // Connect starts the connection and this method returns without waiting for the
            // connect event.
            Connect(retVal);
            

            return retVal;
        }


        #endregion IGOTransport_methods
    }
}
