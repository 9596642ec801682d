// Stand-in for Plugin.BluetoothLE (not served here): the members velreza calls.
// The characteristic is the meeting point with a simulated peripheral: writes are handed to
// WhenWritten subscribers (the peripheral), reads give Value, and the peripheral calls Notify to
// send a notification. Every operation is an observable that gives one result and completes.
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Plugin.BluetoothLE
{
    [Flags]
    public enum CharacteristicProperties
    {
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
        Indicate = 32
    }

    public class CharacteristicGattResult
    {
        public CharacteristicGattResult(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }

    public class BleException : Exception
    {
        public BleException(string message) : base(message) { }
    }

    public interface IGattService
    {
        Guid Uuid { get; }
        IObservable<IGattCharacteristic> DiscoverCharacteristics();
    }

    public interface IGattCharacteristic
    {
        IGattService Service { get; }
        Guid Uuid { get; }
        CharacteristicProperties Properties { get; }
        IObservable<CharacteristicGattResult> Read();
        IObservable<CharacteristicGattResult> Write(byte[] value);
        IObservable<CharacteristicGattResult> WriteWithoutResponse(byte[] value);
        IObservable<CharacteristicGattResult> EnableNotifications(bool useIndicationIfAvailable = false);
        IObservable<CharacteristicGattResult> WhenNotificationReceived();
    }

    public class GattService : IGattService
    {
        public GattService(Guid uuid)
        {
            Uuid = uuid;
        }

        public Guid Uuid { get; }
        public List<IGattCharacteristic> Characteristics { get; } = new List<IGattCharacteristic>();

        public IObservable<IGattCharacteristic> DiscoverCharacteristics() => Characteristics.ToArray().ToObservable();
    }

    public class GattCharacteristic : IGattCharacteristic
    {
        readonly Subject<CharacteristicGattResult> written = new Subject<CharacteristicGattResult>();
        readonly Subject<CharacteristicGattResult> notifications = new Subject<CharacteristicGattResult>();

        public GattCharacteristic(IGattService service, Guid uuid, CharacteristicProperties properties)
        {
            Service = service;
            Uuid = uuid;
            Properties = properties;
        }

        public IGattService Service { get; }
        public Guid Uuid { get; }
        public CharacteristicProperties Properties { get; }

        /// <summary>
        /// What a read gives.
        /// </summary>
        public byte[] Value { get; set; }

        /// <summary>
        /// Each write as the peripheral receives it. A subscriber that throws fails the write.
        /// </summary>
        public IObservable<CharacteristicGattResult> WhenWritten() => written;

        /// <summary>
        /// Sends a notification from the peripheral to the subscribers of WhenNotificationReceived.
        /// </summary>
        public void Notify(byte[] data) => notifications.OnNext(new CharacteristicGattResult(data));

        public IObservable<CharacteristicGattResult> Read() =>
            Observable.Defer(() => Observable.Return(new CharacteristicGattResult(Value)));

        public IObservable<CharacteristicGattResult> Write(byte[] value) =>
            Observable.Defer(() =>
            {
                var result = new CharacteristicGattResult(value);
                written.OnNext(result);
                return Observable.Return(result);
            });

        public IObservable<CharacteristicGattResult> WriteWithoutResponse(byte[] value) => Write(value);

        /// <summary>
        /// Writes no descriptor and at once gives a result with null data; notifications reach
        /// WhenNotificationReceived whether or not this was called, whereas over Bluetooth they
        /// only arrive after the client enables them.
        /// </summary>
        public IObservable<CharacteristicGattResult> EnableNotifications(bool useIndicationIfAvailable = false) =>
            Observable.Return(new CharacteristicGattResult(null));

        public IObservable<CharacteristicGattResult> WhenNotificationReceived() => notifications;
    }

    public static class CharacteristicExtensions
    {
        public static bool CanNotifyOrIndicate(this IGattCharacteristic characteristic) =>
            (characteristic.Properties & (CharacteristicProperties.Notify | CharacteristicProperties.Indicate)) != 0;

        public static bool CanWriteWithoutResponse(this IGattCharacteristic characteristic) =>
            (characteristic.Properties & CharacteristicProperties.WriteWithoutResponse) != 0;

        public static IObservable<CharacteristicGattResult> ReadInterval(this IGattCharacteristic characteristic, TimeSpan interval) =>
            Observable.Interval(interval).Select(_ => characteristic.Read()).Concat();
    }
}
