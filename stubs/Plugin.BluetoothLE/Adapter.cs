// Stand-in for Plugin.BluetoothLE (not served here): the members velreza calls.
// There is no radio here: the adapter advertises the devices put in its Advertisements list
// (simulated ones), repeating each advertisement every 100 ms while a scan runs. By default the phone
// is in range of the user's simulated devices (Simulated/SimulatedDevices.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Plugin.BluetoothLE.Simulated;

namespace Plugin.BluetoothLE
{
    public static class CrossBleAdapter
    {
        public static IAdapter Current { get; set; } = SimulatedDevices.Adapter;
    }

    public enum AdapterStatus
    {
        PoweredOn
    }

    public enum BleScanType
    {
        LowLatency
    }

    public class ScanConfig
    {
        public BleScanType ScanType { get; set; }
    }

    public interface IAdapter
    {
        AdapterStatus Status { get; }
        IObservable<IScanResult> Scan(ScanConfig config = null);
        void StopScan();
    }

    public interface IScanResult
    {
        IDevice Device { get; }
        IAdvertisementData AdvertisementData { get; }
    }

    public interface IAdvertisementData
    {
        string LocalName { get; }
        byte[] ManufacturerData { get; }
    }

    public class AdvertisementData : IAdvertisementData
    {
        public string LocalName { get; set; }
        public byte[] ManufacturerData { get; set; }
    }

    public class ScanResult : IScanResult
    {
        public ScanResult(IDevice device, IAdvertisementData advertisementData)
        {
            Device = device;
            AdvertisementData = advertisementData;
        }

        public IDevice Device { get; }
        public IAdvertisementData AdvertisementData { get; }
    }

    public class Adapter : IAdapter
    {
        readonly Subject<Unit> stopScan = new Subject<Unit>();

        /// <summary>
        /// What is in range: a scan reports each entry on every pass, so entries may be added or
        /// removed while scanning.
        /// </summary>
        public List<IScanResult> Advertisements { get; } = new List<IScanResult>();

        public AdapterStatus Status => AdapterStatus.PoweredOn;

        public IObservable<IScanResult> Scan(ScanConfig config = null)
        {
            return Observable.Interval(TimeSpan.FromMilliseconds(100))
                .SelectMany(_ => { lock (Advertisements) return Advertisements.ToArray(); })
                .TakeUntil(stopScan);
        }

        public void StopScan()
        {
            stopScan.OnNext(Unit.Default);
        }
    }
}
