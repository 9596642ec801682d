// Simulated devices, a stand-in: the user's head unit and left and right GO trackers, in range of the
// phone. They are registered with the default adapter (CrossBleAdapter.Current), so a scan finds them.
using System;
using System.Threading.Tasks;

namespace Plugin.BluetoothLE.Simulated
{
    public static class SimulatedDevices
    {
        public static readonly Adapter Adapter = new Adapter();
        public static readonly SimulatedHeadUnit HeadUnit = new SimulatedHeadUnit(Adapter);
        public static readonly SimulatedGO LeftGO = new SimulatedGO(Adapter, "LB GoL1", new Guid("60000000-0000-0000-0000-000000000010"));
        public static readonly SimulatedGO RightGO = new SimulatedGO(Adapter, "LB GoR1", new Guid("60000000-0000-0000-0000-000000000020"));

        /// <summary>
        /// Replaces a device's advertisement (old) in the adapter's list by advert (null: stops
        /// advertising, as a connected device does).
        /// </summary>
        internal static IScanResult Advertise(Adapter adapter, IScanResult old, IScanResult advert)
        {
            lock (adapter.Advertisements)
            {
                adapter.Advertisements.Remove(old);
                if (advert != null)
                    adapter.Advertisements.Add(advert);
            }
            return advert;
        }

        /// <summary>
        /// Sends a notification after the device's answer time, off the caller's thread.
        /// </summary>
        internal static void Send(GattCharacteristic characteristic, int delayMs, params byte[] data)
        {
            Task.Delay(delayMs).ContinueWith(_ => characteristic.Notify(data));
        }

        internal static GattCharacteristic Add(this GattService service, Guid uuid, CharacteristicProperties properties)
        {
            var characteristic = new GattCharacteristic(service, uuid, properties);
            service.Characteristics.Add(characteristic);
            return characteristic;
        }
    }
}
