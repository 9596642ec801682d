// Stand-in for Mono.Android's Android.Provider.Settings: the settings screens' actions and the system settings address.
namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionSettings = "android.settings.SETTINGS";
        public const string ActionWifiSettings = "android.settings.WIFI_SETTINGS";

        public static class System
        {
            public static global::Android.Net.Uri ContentUri { get; } = global::Android.Net.Uri.Parse("content://settings/system");
        }
    }
}
