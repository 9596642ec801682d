/*
 * Makes sure a runtime permission is granted before the app continues, using Xamarin.Essentials
 * for status and requests and the Forms main page for alerts. The Bluetooth and storage wrappers
 * pass a permission type and their texts to EnsurePermission. That method explains, requests once,
 * and then, while the status is Denied or Disabled, offers to open system settings and checks
 * again. LinkToWifi opens the Wi-Fi settings screen.
 */
using System.Threading.Tasks;
using Android.Content;
using Android.Provider;
using Android.Widget;
using Galnovik.Services;
using Plugin.BluetoothLE;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace velreza.Droid
{
    public class PermissionService : IPermissionService
    {
        public Task EnsureBluetoothPermissions()
        {
            return EnsurePermission<Permissions.LocationWhenInUse>(
                         "Bluetooth Connection",
                         "Galnovik will now request Bluetooth permissions to connect to your device.\n\nBluetooth connection falls under location permissions, but Galnovik does not use your location data.",
                         "Bluetooth is required to sync with Galnovik. Please enable Bluetooth on your phone or tablet in order to continue.\n\nBluetooth connection falls under location permissions, but Galnovik does not use your location data.");
        }

        public Task EnsureStoragePermissions()
        {
            return EnsurePermission<Permissions.StorageWrite>(
                                     "File Storage",
                                     "Galnovik will now request file write permissions to save your account information and workout data.",
                                     "File write permissions are required to save your account information and workout data. Please grant the Galnovik app permission to store files on your device in order to continue.");
        }

        public async Task EnsurePermission<T>(string title, string initialMessage, string deniedMessage) where T : Xamarin.Essentials.Permissions.BasePermission, new()
        {
            // ConfigureAwait(false) lets the rest continue off the UI thread, so every alert and
            // request below is marshalled back with InvokeOnMainThreadAsync.
            var status = await Xamarin.Essentials.Permissions.CheckStatusAsync<T>().ConfigureAwait(false);
            if (status != PermissionStatus.Granted)
            {
                await Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // The explanation alert is awaited before the request, so it is dismissed
                    // before the system dialog appears.
                    await Application.Current.MainPage.DisplayAlert(title, initialMessage, "OK");
                }).ConfigureAwait(false);

                // Ask first
                await Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    return await Permissions.RequestAsync<T>().ConfigureAwait(false);
                });
                // The status is read again here rather than taken from the request's result, and
                // it decides whether the loop below runs.
                status = await Xamarin.Essentials.Permissions.CheckStatusAsync<T>().ConfigureAwait(false);
            }

            // Common rerequesting code in use with EnsurePermissionAsync
            while (status != PermissionStatus.Granted)
            {
                // For other statuses, such as Unknown or Restricted, the method returns with no
                // dialog.
                if (status == PermissionStatus.Denied || status == PermissionStatus.Disabled)
                {
                    // Show a message to explain that it's necessary to proceed
                    var answer = await Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync<bool>(
                    () =>
                    Application.Current.MainPage.DisplayAlert(title, deniedMessage, "Open Settings", "Done")).ConfigureAwait(true);

                    // Done returns without a grant; Open Settings starts the settings activity and
                    // then loops to check again.
                    if (answer == true)
                    {
                        // Open settings so they can proceed
                        Intent intent;
                        intent = new Intent(Android.Provider.Settings.ActionSettings);
                        // NewTask is required because the activity is started from the application
                        // context rather than from an activity.
                        intent.AddFlags(ActivityFlags.NewTask);
                        Android.App.Application.Context.StartActivity(intent);
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
                // The status is read again after each settings visit. The loop ends once it is
                // Granted, when the user picks Done, or when it becomes something other than
                // Denied or Disabled.
                status = await Xamarin.Essentials.Permissions.CheckStatusAsync<T>().ConfigureAwait(false);
            }
        }

        public void LinkToWifi()
        {
            Intent intent;
            // Opens the system Wi-Fi settings screen; nothing is returned or awaited.
            intent = new Intent(Settings.ActionWifiSettings);
            intent.AddFlags(ActivityFlags.NewTask); //To avoid "AddFlags Xamarin" error
            Android.App.Application.Context.StartActivity(intent);
        }
    }
}
