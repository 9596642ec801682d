// Stand-in for Plugin.BluetoothLE (not served here): the members velreza calls.
// Device is a simulated peripheral: its services are given by whoever builds it, connecting only
// changes its status, and its status observable gives the current status to each new subscriber.
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Plugin.BluetoothLE
{
    public enum ConnectionStatus
    {
        Disconnected,
        Connected
    }

    public class ConnectionConfig
    {
        public bool AutoConnect { get; set; } = true;
    }

    public interface IDevice
    {
        string Name { get; }
        Guid Uuid { get; }
        ConnectionStatus Status { get; }
        void Connect(ConnectionConfig config = null);
        void CancelConnection();
        IObservable<ConnectionStatus> WhenStatusChanged();
        IObservable<IGattService> DiscoverServices();
    }

    public class Device : IDevice
    {
        readonly BehaviorSubject<ConnectionStatus> status = new BehaviorSubject<ConnectionStatus>(ConnectionStatus.Disconnected);

        public Device(string name, Guid uuid)
        {
            Name = name;
            Uuid = uuid;
        }

        public string Name { get; }
        public Guid Uuid { get; }
        public List<IGattService> Services { get; } = new List<IGattService>();
        public ConnectionStatus Status => status.Value;

        public void Connect(ConnectionConfig config = null)
        {
            // The status changes at once and config is ignored; a real connection is made over the
            // radio and completes later.
            SetStatus(ConnectionStatus.Connected);
        }

        public void CancelConnection()
        {
            SetStatus(ConnectionStatus.Disconnected);
        }

        void SetStatus(ConnectionStatus newStatus)
        {
            if (status.Value != newStatus)
                status.OnNext(newStatus);
        }

        public IObservable<ConnectionStatus> WhenStatusChanged() => status;

        public IObservable<IGattService> DiscoverServices() => Services.ToArray().ToObservable();
    }

    public static class DeviceExtensions
    {
        public static IObservable<IDevice> WhenConnected(this IDevice device) =>
            device.WhenStatusChanged().Where(x => x == ConnectionStatus.Connected).Select(_ => device);

        public static IObservable<IDevice> WhenDisconnected(this IDevice device) =>
            device.WhenStatusChanged().Where(x => x == ConnectionStatus.Disconnected).Select(_ => device);

        public static bool IsConnected(this IDevice device) => device.Status == ConnectionStatus.Connected;

        public static IObservable<IGattCharacteristic> WhenAnyCharacteristicDiscovered(this IDevice device) =>
            device.WhenConnected().SelectMany(x => x.DiscoverServices()).SelectMany(x => x.DiscoverCharacteristics());
    }
}
