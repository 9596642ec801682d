/*
 * Fetches the GO firmware version named in the server app config and downloads that firmware zip
 * to local storage. The download is skipped when the file already exists, unless it is forced. The
 * first GetServerFirmware call looks up the version, caches it in LatestServerVersion and raises
 * PropertyChanged; later calls reuse the cached value.
 */
using System.Threading.Tasks;
using Galnovik.Api.Client.Config;
using Galnovik.Api.Models;
using Serilog;
using System;
using System.IO;
using System.ComponentModel;

namespace Galnovik.Services.HeadUnit.Firmware
{
    class GOFirmwareDownload : ConfigApi, INotifyPropertyChanged {
        /// <summary>
        /// Floor applied to the server version: a config naming 1.6.2 yields 1.7.0, while 1.8.0 is
        /// kept.
        /// </summary>
        DeviceFirmwareVersion conditionalMinimum = new DeviceFirmwareVersion(System.Version.Parse("1.7.0"));

        public event PropertyChangedEventHandler PropertyChanged;
        public DeviceFirmwareVersion LatestServerVersion {
            get { return latestServerVersion; }
            private set {
                latestServerVersion = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LatestServerVersion"));
            }
        }
        DeviceFirmwareVersion latestServerVersion;


        public async Task<bool> GetServerFirmware(bool forceDownload = false) {
            if (LatestServerVersion == null) {
                var result = await GetCurrentVersionNumber().ConfigureAwait(false);
                if (!result) { return false; }
            }

            return await DownloadFirmware(LatestServerVersion, forceDownload).ConfigureAwait(false);
        }

        public async Task<bool> GetCurrentVersionNumber() {
            AppConfig appConfig = null;
            try {
                appConfig = await GetAppConfig().ConfigureAwait(false);
            } catch (Exception ex) {
                Log.Error(ex, ex.Message);
                return false;
            }
            // Returns false when the config cannot be read, is null, or holds a version string
            // that does not parse; LatestServerVersion is then left as it was.
            if (DeviceFirmwareVersion.TryParse(appConfig?.goFirmwareVersion, out var version)) {
                if (version < conditionalMinimum) {
                    LatestServerVersion = conditionalMinimum;
                } else {
                    LatestServerVersion = version;
                }
                return true;
            }
            return false;
        }

        async Task<bool> DownloadFirmware(DeviceFirmwareVersion version, bool forceDownload = false) {
            var filePath = MakeFilePath(version);
            if (forceDownload || !File.Exists(filePath)) {
                var endpoint = string.Format("config/firmware?version=lb-go-fw_{0}.zip", LatestServerVersion.GetDisplayString());
                var response = await GetAsync(endpoint).ConfigureAwait(false);
                // The server answers with JSON holding the download URL, and that URL is then
                // fetched into filePath.
                var firmwareResponse = await DeserializeJsonAsync<FirmwareUrlResponse>(response).ConfigureAwait(false);

                return await Downloader.Download(firmwareResponse.url, filePath).ConfigureAwait(false);
            }
            return true;
        }

        /// <summary>
        /// The file name embeds the version's display string, so each version has its own cached
        /// zip.
        /// </summary>
        public static string MakeFilePath(DeviceFirmwareVersion version) {
            return Files.GetFullPath(string.Format("Firmware/lb-go-fw_{0}.zip", version.GetDisplayString()));
        }
    }
}
