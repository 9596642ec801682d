/*
 * Finds head units over Bluetooth LE, connects to one and forwards device commands to it. Scanning
 * keeps the first scan result named "Litebox" in targetDevice. FindGalnovikDevice and
 * DeviceInRange poll that field every 200 ms, stop the scan, then either connect or only report
 * the device as in range. A successful connection is published through the connectedDevice
 * BehaviorSubject, and every command goes through NullCheck, which answers Disconnected while no
 * device is connected. Scans wait on adapterReady first, because with the permission-based
 * constructor Adapter is only assigned once Bluetooth permissions are granted.
 */
using Plugin.BluetoothLE;
using System;
using System.Runtime.CompilerServices;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Galnovik.Services.HeadUnit.Data;
using Galnovik.Services.HeadUnit.Firmware;
using System.Collections.Generic;

namespace Galnovik.Services.HeadUnit
{
    public class HeadUnitTransportBLE : IHeadUnitTransport, IGalnovikHeadUnit
    {
        /// <summary>
        /// Assigned either in the parameterless constructor or on the adapterReady task once
        /// permissions are granted; StartScan and StopScan dereference it.
        /// </summary>
        IAdapter Adapter; 
        /// <summary>
        /// Get if we are currently scanning for head units
        /// </summary>
        public bool IsScanning { get; private set; }

        /// <summary>
        /// Each StartScan that finds no scan running replaces this with a new Scan observable and
        /// subscribes OnScanResultReceived to it.
        /// </summary>
        private IObservable<IScanResult> scanResults;
        /// <summary>
        /// Written by the scan callback and read by the polling loops; setting it back to null lets
        /// the next matching scan result replace it.
        /// </summary>
        private GalnovikHeadUnitBLE targetDevice;
        /// <summary>
        /// Already completed for the parameterless constructor, so awaiting it costs nothing there.
        /// </summary>
        private readonly Task adapterReady = Task.CompletedTask;
        #region Observable Events

        /// <summary>
        /// Null means no connected device; as a BehaviorSubject it hands its current value to each
        /// new subscriber at once.
        /// </summary>
        private readonly BehaviorSubject<IGalnovikHeadUnit> connectedDevice = new BehaviorSubject<IGalnovikHeadUnit>(null);
        private IGalnovikHeadUnit ConnectedDevice => connectedDevice.Value;

        public IObservable<bool> OnConnected => connectedDevice.Select(x => x != null);

        public bool Connected => ConnectedDevice != null;

        /// <summary>
        /// Only DeviceInRange pushes into deviceInRange, and only non-null devices, so after the
        /// initial false this stream emits only true.
        /// </summary>
        public IObservable<bool> OnDeviceInRange => deviceInRange.Select(x => x != null);

        private readonly BehaviorSubject<IGalnovikHeadUnit> deviceInRange = new BehaviorSubject<IGalnovikHeadUnit>(null);

        #endregion

        /// <summary>
        /// Guards targetDevice between the scan callback and FindGalnovikDevice.
        /// </summary>
        private object targetDeviceLock = new object();
        /// <summary>
        /// Guards IsScanning and scan start and stop.
        /// </summary>
        private object scanStateLock = new object();

        public HeadUnitTransportBLE()
        {
            Adapter = CrossBleAdapter.Current;
            Log.Information("BLE Adpater: " + Adapter.Status.ToString());
        }

        /// <summary>
        /// The adapter is set on a background task only after permissions are granted, so Adapter
        /// stays null until then and scans wait for that task first.
        /// </summary>
        public HeadUnitTransportBLE(IPermissionService permissionService)
        {
            // If EnsureBluetoothPermissions throws, adapterReady faults, and every later scan
            // rethrows that exception when awaiting it.
            adapterReady = Task.Run(async () =>
            {
                await permissionService.EnsureBluetoothPermissions();
                Adapter = CrossBleAdapter.Current;
                Log.Information("BLE Adpater: " + Adapter.Status.ToString());
            });
        }

        /// <summary>
        /// Set on each successful connection and not cleared when the device disconnects.
        /// </summary>
        public int? LastConnectedSerialNumber { get; private set; }

        /// <summary>
        /// Returns Disconnected at once if a scan is already running, on cancellation, or when the
        /// loop ends; otherwise it retries scan and connect until one connection completes.
        /// </summary>
        public async Task<DeviceResponse<IObservable<bool>>> FindGalnovikDevice(int padToConnect, CancellationToken cancellationToken, HeadUnitValues initialValues)
        {
            lock (scanStateLock)
            {
                if (IsScanning)
                {
                    return DeviceResponse<IObservable<bool>>.Disconnected;
                }
            }

            await adapterReady.ConfigureAwait(false);
            while (!cancellationToken.IsCancellationRequested)
            {
                lock (targetDeviceLock)
                {
                    // Cleared on each pass so a device from an earlier failed attempt is not
                    // reused.
                    targetDevice = null;
                }
                StartScan();
                try
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // Polls every 200 ms until the scan callback sets targetDevice or
                        // cancellation is requested; the break only leaves this polling loop.
                        await Task.Run(async () =>
                        {
                            while (!cancellationToken.IsCancellationRequested)
                            {
                                lock (targetDeviceLock)
                                {
                                    if (targetDevice != null)
                                    {
                                        break;
                                    }
                                }
                                await Task.Delay(200).ConfigureAwait(false);
                            }
                        }).ConfigureAwait(false);
                        lock (targetDeviceLock)
                        {
                            if (targetDevice != null)
                            {
                                // A padToConnect of 255 accepts any pad; for example, with
                                // padToConnect 2 a device reporting pad 3 that is not legacy is
                                // dropped, and the still-running scan can supply the next one.
                                if (targetDevice.PadToConnect == padToConnect || padToConnect == 255)
                                {
                                    Log.Information($"Found device serial {targetDevice.SerialNumber} in connectable mode");
                                    break;
                                }
                                else if (targetDevice.IsLegacy)
                                {
                                    Log.Information("Found legacy device in connectable mode");
                                    break;
                                }
                            }
                            // Reached on a rejected device or on cancellation with nothing found,
                            // so the next scan result can take its place.
                            targetDevice = null;
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    return DeviceResponse<IObservable<bool>>.Disconnected;
                }
                finally
                {
                    // The scan is stopped on every exit from the search, including before the
                    // connection attempt below.
                    StopScan();
                }
                // After cancellation targetDevice may be null, so this return comes before it is
                // dereferenced.
                if (cancellationToken.IsCancellationRequested)
                {
                    return DeviceResponse<IObservable<bool>>.Disconnected;
                }

                try
                {
                    // A forwarding handler is attached to each device tried, so failures surface
                    // through this class's OnConnectionFailed.
                    targetDevice.OnConnectionFailed += (sender, ex) => onConnectionFailed?.Invoke(sender, ex);
                    targetDevice.Connect(initialValues);
                    var connectionDoneTask = targetDevice.WhenConnected(cancellationToken);
                    // Connection gets 5 seconds; if the delay wins, the device is disconnected
                    // below and the outer loop scans again.
                    var task = await Task.WhenAny(connectionDoneTask, Task.Delay(5000)).ConfigureAwait(false);

                    if (connectionDoneTask == task)
                    {
                        lock (targetDeviceLock)
                        {
                            // DeviceInRange also writes targetDevice, so it can be null here;
                            // continue then restarts the scan.
                            if (targetDevice == null)
                            {
                                continue;
                            }
                            connectedDevice.OnNext(targetDevice);
                            LastConnectedSerialNumber = targetDevice.SerialNumber;
                            // Captured so the disconnect handler checks this exact unit and not
                            // whatever targetDevice holds later.
                            var connectedUnit = targetDevice;
                            var disconnectSubscription = targetDevice.WhenDisconnected().Subscribe(device =>
                            {
                                // Only the currently connected unit clears connectedDevice, so a
                                // late disconnect from an older unit does not drop a newer
                                // connection.
                                if (ConnectedDevice == connectedUnit)
                                {
                                    Log.Information("Setting device to null");
                                    connectedDevice.OnNext(null);
                                    device.CancelConnection();
                                }
                            });

                            // OnConnected replays true immediately, which the Where filter skips;
                            // the first false after that disposes the disconnect subscription.
                            OnConnected
                                .Where(x => !x)
                                .Subscribe(_ =>
                                {
                                    disconnectSubscription.Dispose();
                                });

                            // Success carries the device's ConnectionSetupComplete stream so
                            // callers can tell when setup after connecting has finished.
                            return new DeviceResponse<IObservable<bool>>(DeviceResponse.States.Success, targetDevice.ConnectionSetupComplete);
                        }
                    }
                    lock (targetDeviceLock)
                    {
                        // Reached on timeout; the device is disconnected and the outer loop tries
                        // again.
                        targetDevice?.Disconnect();
                    }
                }
                catch (TaskCanceledException)
                {
                    lock (targetDeviceLock)
                    {
                        targetDevice?.Disconnect();
                    }
                    return DeviceResponse<IObservable<bool>>.Disconnected;
                }
            }

            return DeviceResponse<IObservable<bool>>.Disconnected;
        }

        public async Task DeviceInRange(CancellationToken cancellationToken)
        {
            lock (scanStateLock)
            {
                if (IsScanning)
                {
                    return;
                }
            }
            
            await adapterReady.ConfigureAwait(false);
            while (!cancellationToken.IsCancellationRequested)
            {
                // Unlike FindGalnovikDevice, this scan touches targetDevice without taking
                // targetDeviceLock.
                targetDevice = null;
                StartScan();
                try
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        await Task.Run(async () =>
                        {
                            while (!cancellationToken.IsCancellationRequested)
                            {
                                if (targetDevice != null)
                                {
                                    break;
                                }
                                await Task.Delay(200).ConfigureAwait(false);
                            }
                        }).ConfigureAwait(false);
                        // Any device found counts as in range, with no pad or legacy check; it is
                        // left in targetDevice after returning.
                        if (targetDevice != null)
                        {
                            deviceInRange.OnNext(targetDevice);
                            return;
                        }
                        targetDevice = null;
                    }
                }
                catch (TaskCanceledException)
                {
                    // Cancellation ends the search without publishing anything to deviceInRange.
                    break;
                }
                finally
                {
                    StopScan();
                }
            }
        }

        private void OnScanResultReceived(IScanResult result)
        {
            if (result == null || result.Device == null || result.Device == null)
            {
                return;
            }
            // Every named scan result is logged, but only one named "Litebox" can become the
            // target.
            Log.Information(result.Device.Name);
            if (result.Device.Name == "Litebox")
            {
                lock (targetDeviceLock)
                {
                    // Only the first matching result is kept; later advertisements are ignored
                    // until a polling loop clears targetDevice.
                    if (targetDevice == null)
                    {
                        targetDevice = new GalnovikHeadUnitBLE(result);
                    }
                }
            }
        }

        private void StartScan()
        {
            lock (scanStateLock)
            {
                // Calling this while a scan is running subscribes nothing new, so there is never a
                // second callback for the same scan.
                if (!IsScanning)
                {
                    scanResults = Adapter.Scan( new Plugin.BluetoothLE.ScanConfig{ ScanType = Plugin.BluetoothLE.BleScanType.LowLatency});
                    scanResults.Subscribe(result => OnScanResultReceived(result));
                }
                IsScanning = true;
            }
        }

        private void StopScan()
        {
            lock (scanStateLock)
            {
                // StopScan is called on the adapter even when no scan is running.
                Adapter.StopScan();
                IsScanning = false;
            }
        }

        private void RestartScan()
        {
            // Stopping first resets IsScanning, so StartScan then creates a fresh Scan observable
            // and subscription.
            StopScan();
            StartScan();
        }

        private Task<DeviceResponse> NullCheck(Func<Task<DeviceResponse>> functionCall)
        {
            // The connection is checked once, when the command is issued; a disconnect during the
            // call is left to the device's own response.
            if (ConnectedDevice == null)
            {
                return Task.FromResult(DeviceResponse.Disconnected);
            }
            return functionCall();
        }

        /// <summary>
        /// Generic twin of the overload above for commands returning DeviceResponse&lt;T&gt;,
        /// answering DeviceResponse&lt;T&gt;.Disconnected when nothing is connected.
        /// </summary>
        private Task<DeviceResponse<T>> NullCheck<T>(Func<Task<DeviceResponse<T>>> functionCall)
        {
            if (ConnectedDevice == null)
            {
                return Task.FromResult(DeviceResponse<T>.Disconnected);
            }
            return functionCall();
        }


        #region Commands
        /// <summary>
        /// Get the latest firmware version from the server
        /// </summary>
        public Task<DeviceResponse<DeviceFirmwareVersion>> GetServerVersion()
        { return NullCheck(() => ConnectedDevice.GetServerVersion()); }

        public Task<DeviceResponse<bool>> NeedsFirmwareUpdate()
        { return NullCheck(() => ConnectedDevice.NeedsFirmwareUpdate()); }

        public Task<DeviceResponse<DeviceFirmwareVersion>> GetLocalVersion()
        { return NullCheck(() => ConnectedDevice.GetLocalVersion()); }

        /// <summary>
        /// Updates the firmware on the connected device
        /// </summary>
        public Task<DeviceResponse> UpdateFirmware(IProgress<int> progress, CancellationToken cancellation, bool hitServer = true)
        { return NullCheck(() => ConnectedDevice.UpdateFirmware(progress, cancellation, hitServer)); }

        /// <summary>
        /// Like every command in this region, this forwards to the connected device through
        /// NullCheck and returns Disconnected when none is connected.
        /// </summary>
        public Task<DeviceResponse> SetForceThresholds(int[] thresholds)
        { return NullCheck(() => ConnectedDevice.SetForceThresholds(thresholds)); }

        public Task<DeviceResponse<NoteCollection>> StartPunchTrack(Func<uint> getGameplayMS)
        { return NullCheck(() => ConnectedDevice.StartPunchTrack(getGameplayMS)); }

        public Task<DeviceResponse<NoteCollection>> StartFreestyle(Func<uint> getGameplayMS)
        { return NullCheck(() => ConnectedDevice.StartFreestyle(getGameplayMS)); }

        public Task<DeviceResponse<NoteCollection>> StartMenu(PuckColor[] colors)
        { return NullCheck(() => ConnectedDevice.StartMenu(colors)); }

        public Task<DeviceResponse> Idle()
        { return NullCheck(() => ConnectedDevice.Idle()); }

        public Task<DeviceResponse<NoteCollection>> UploadTrack(IList<Note> data, IProgress<LoadProgress> uploadProgress, CancellationToken cancellation, int difficulty = 0)
        { return NullCheck(() => ConnectedDevice.UploadTrack(data, uploadProgress, cancellation, difficulty)); }
		#endregion

        public event EventHandler OnDisconnectEvent
        {
            // Handlers go only to the device connected right now; with none connected the handler
            // is dropped, and it is not moved to devices connected later.
            add
            {
                if (ConnectedDevice != null)
                {
                    ConnectedDevice.OnDisconnectEvent += value;
                }
            }

            remove
            {
                if (ConnectedDevice != null)
                {
                    ConnectedDevice.OnDisconnectEvent -= value;
                }
            }
        }

        /// <summary>
        /// Raised through the per-device forwarding handler attached in FindGalnovikDevice.
        /// </summary>
        private event EventHandler<Exception> onConnectionFailed;
        public event EventHandler<Exception> OnConnectionFailed
        {
            add
            {
                this.onConnectionFailed += value;
            }
            remove
            {
                this.onConnectionFailed -= value;
            }
        }

        public void Disconnect()
        {
            // Does nothing when no device is connected; connectedDevice is not cleared here, only
            // by the WhenDisconnected subscription set up in FindGalnovikDevice.
            ConnectedDevice?.Disconnect();
        }
    }
}
