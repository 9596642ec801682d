/*
 * Decides whether the installed app is older than the minimum version the server publishes for
 * this platform, and if so shows a blocking update prompt. IsAppOutOfDate builds the local version
 * string and gets the server value through GetAppVersionString and RemoveBuildNumber. It compares
 * the two as System.Version values and treats any missing or unparsable value as up to date. Its
 * first call also hooks the API client's VersionCallback, so later callbacks rerun the check.
 * DisplayOutOfDate reads MinimumVersion, which only IsAppOutOfDate fills, so the check must run
 * first for the alert to show the server's version.
 */
using Galnovik;
using Galnovik.Api.Client;
using Galnovik.Api.Client.Config;
using Galnovik.Api.Models;
using Serilog;
using System;
using System.Globalization;
using System.Xml.Serialization;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace velreza.Infrastructure
{
    public static class AppVersion
    {
        /// <summary>
        /// Last server minimum stored by IsAppOutOfDate; it is null before the first check and
        /// whenever the server gives none.
        /// </summary>
        private static string MinimumVersion;
        private static readonly ConfigApi configApi = new ConfigApi();
        public static string VersionNumber
        {
            get
            {
                // Appends the build when the version has fewer than three parts, so the comparison
                // works at build level: version 2.4 with build 57 gives 2.4.57, while 2.4.1 stays
                // as it is.
                var parts = VersionTracking.CurrentVersion.Split('.');
                return VersionTracking.CurrentVersion + (parts.Length < 3 ? "." + VersionTracking.CurrentBuild : string.Empty);
            }
        }

        private static bool ApiClientVersionLinked = false;
        /// <summary>
        /// Once IsAppOutOfDate has subscribed it, every VersionCallback from the API client reruns
        /// the check; when the app is out of date, the alert is shown and then the app navigates to
        /// UserSelect.
        /// </summary>
        private static async void RefreshTokenVersionCheck(object target, EventArgs a)
        {
            if (await IsAppOutOfDate())
            {
                await DisplayOutOfDate();
                await GalnovikViewModelBase.CurrentPage.NavigateAsync("UserSelect");
            }
        }

        /// <summary>
        /// When set, IsAppOutOfDate returns this value at once, without subscribing to the callback
        /// or asking the server.
        /// </summary>
        public static bool? forceOutOfDateOverride = null;
        public static async System.Threading.Tasks.Task<bool> IsAppOutOfDate()
        {
            if (forceOutOfDateOverride != null)
            {
                return (bool)forceOutOfDateOverride;
            }

            if (!ApiClientVersionLinked)
            {
                ApiClientVersionLinked = true;
                ApiClientBase.VersionCallback += RefreshTokenVersionCheck;
            }

            var currentVersion = VersionNumber;
            MinimumVersion = await GetAppVersionString().ConfigureAwait(false);
            var minVersion = MinimumVersion;
            Log.Debug($"Version Numbers - Current: '{currentVersion}' Minimum(Server): '{minVersion}'");
            if (minVersion == null)
            {
                return false;
            }

            if (!Version.TryParse(minVersion, out var minimumVersion))
            {
                Log.Error("Version Numbers - Failed to parse min version from server");
                return false;
            }

            if (!Version.TryParse(currentVersion, out var appVersion))
            {
                Log.Error("Version Numbers - Failed to parse current version from app");
                return false;
            }

            // An app version that parses equal to 1.0 is never reported as out of date.
            if (Version.TryParse("1.0", out var v10) && appVersion == v10)
            {
                return false;
            }

            if (minimumVersion > appVersion)
            {
                return true;
            }

            return false;
        }

        public static async System.Threading.Tasks.Task DisplayOutOfDate()
        {
            var wantsWebsite = await MainThread.InvokeOnMainThreadAsync(() =>
              Application.Current.MainPage.DisplayAlert("App Update Required", $"The Galnovik app is currently on version {AppVersion.VersionNumber}, please update to the most recent version {AppVersion.MinimumVersion}.", "View In Store", "Exit"));

            // True means the user chose View In Store. iOS builds the store address from the
            // lowercased current region name, while Android and any other platform use the Play
            // store page.
            if (wantsWebsite)
            {
                string url = string.Empty;
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        var locale = RegionInfo.CurrentRegion.Name.ToLower();
                        url = $"https://apps.apple.com/{locale}/app/boxing-workout/id1000000000";
                        break;
                    case Device.Android:
                    default:
                        url = "https://play.google.com/store/apps/details?id=com.example.app";
                        break;
                }

                await MainThread.InvokeOnMainThreadAsync(() => Browser.OpenAsync(url, BrowserLaunchMode.External));
            }
            else
            { // Fall down
                // Choosing Exit ends the process at once, so nothing the caller does after this
                // call runs.
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
        }

        private static async System.Threading.Tasks.Task<string> GetAppVersionString()
        {
            AppConfig appConfig = await configApi.GetAppConfig().ConfigureAwait(false);

            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    return RemoveBuildNumber(appConfig?.appVersionAndroid);
                case Device.iOS:
                    return RemoveBuildNumber(appConfig?.appVersionIos);
            }

            // Platforms other than Android and iOS get null, which IsAppOutOfDate treats as up to
            // date.
            return null;
        }

        private static String RemoveBuildNumber(String versionString)
        {
            if (versionString == null)
            {
                return null;
            }
            // Keeps only the text before the first space and turns underscores into dots, so
            // "2_4_1 (88)" becomes "2.4.1".
            if (versionString.Contains(" "))
            {
                versionString = versionString.Split(' ')[0];
            }
            versionString = versionString.Replace('_', '.');
            return versionString;
        }
    }
}
