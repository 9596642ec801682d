/*
 * Registered with the Xamarin.Forms DependencyService, this class checks, explains and requests
 * the fine-location and Bluetooth runtime permissions against the current activity from
 * Xamarin.Essentials.
 */
using Xamarin.Forms;
using velreza.Droid;
using AndroidX.Core.Content;
using Android;
using Xamarin.Essentials;
using AndroidX.Core.App;
using Galnovik.Services;

[assembly: Xamarin.Forms.Dependency(typeof(BluetoothServiceChecker))]
namespace velreza.Droid
{
    public class BluetoothServiceChecker : IBluetoothServiceChecker
    {
        public bool IsLocationPermitted()
        {
            return ContextCompat.CheckSelfPermission(Platform.CurrentActivity, Manifest.Permission.AccessFineLocation) == Android.Content.PM.Permission.Granted;
        }

        public bool IsBluetoothPermitted()
        {
            return ContextCompat.CheckSelfPermission(Platform.CurrentActivity, Manifest.Permission.Bluetooth) == Android.Content.PM.Permission.Granted;
        }

        public bool ValidateLocation()
        {
            // True when Android suggests showing a rationale, which happens after the user has
            // denied the permission without choosing never to be asked again.
            return ActivityCompat.ShouldShowRequestPermissionRationale(Platform.CurrentActivity, Manifest.Permission.AccessFineLocation);
        }

        public bool ValidateBluetooth()
        {
            return ActivityCompat.ShouldShowRequestPermissionRationale(Platform.CurrentActivity, Manifest.Permission.Bluetooth);
        }

        public bool AskPermissionLocation()
        {
            // RequestPermissions returns at once and shows the system dialog asynchronously, so
            // the value returned here is the status before the user answers. Request code 1 tells
            // location apart from Bluetooth (2) in the activity's result callback.
            ActivityCompat.RequestPermissions(Platform.CurrentActivity, new string[] { Manifest.Permission.AccessFineLocation }, 1);
            return IsLocationPermitted();
        }

        public bool AskPermissionBluetooth()
        {
            ActivityCompat.RequestPermissions(Platform.CurrentActivity, new string[] { Manifest.Permission.Bluetooth }, 2);
            return IsBluetoothPermitted();
        }
    }
}
