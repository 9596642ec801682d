/*
 * Dependency-service implementation that reports a device as legacy when its SDK level is below
 * Android 10 (Q); for example, API 28 returns true.
 */
using velreza.Infrastructure;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms;
using velreza.Droid;

[assembly: Dependency(typeof(DeviceVersion))]
namespace velreza.Droid
{
    public class DeviceVersion : IDeviceVersion
    {
        private readonly BuildVersionCodes minimumVersion = BuildVersionCodes.Q;
        public bool IsLegacyDevice()
        {
            return Build.VERSION.SdkInt < minimumVersion;
        }
    }
}
