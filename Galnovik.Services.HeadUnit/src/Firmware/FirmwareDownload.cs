/*
 * Wraps System.Version as a three-part firmware version and fetches matching firmware binaries
 * from the server. DeviceFirmwareVersion parses dotted or underscore-separated strings, or a 2- or
 * 3-byte array read from the device. It can render itself back as bytes, as an underscore form
 * used in file names and URLs, or as a dotted display form. FirmwareDownload first reads the
 * server's firmware version from the app configuration into LatestServerVersion, raising
 * PropertyChanged. It then uses that cached version to build a per-bank file path and downloads
 * the binary only when that file is absent or a download is forced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Galnovik.Api.Client.Config;
using Galnovik.Api.Models;
using Galnovik.Services;
using Serilog;
using System.ComponentModel;

namespace Galnovik.Services.HeadUnit.Firmware
{
    /// <summary>
    /// Class to represent a device firmware version of the form MAJOR.MINOR.BUILD
    /// </summary>
    public class DeviceFirmwareVersion : IComparable<DeviceFirmwareVersion>, IEquatable<DeviceFirmwareVersion>
    {
        /// <summary>
        /// All parsing, comparison, equality and hashing delegate to this Version, so two instances
        /// built from equal components behave as the same version.
        /// </summary>
        private readonly Version _version;

        public DeviceFirmwareVersion(Version version)
        {
            _version = version;
        }

        /// <summary>
        /// Returns false with a null result for null, empty or unparsable input instead of
        /// throwing.
        /// </summary>
        public static bool TryParse(string versionString, out DeviceFirmwareVersion result)
        {
            if (string.IsNullOrEmpty(versionString))
            {
                result = null;
                return false;
            }
            // Underscores become dots first, so the internal form round-trips: "2_10_3" becomes
            // Version 2.10.3, and "2.10.3" parses the same way; a single number such as "3" fails
            // because Version needs at least two parts.
            if (!Version.TryParse(versionString.Replace('_','.'), out var version))
            {
                result = null;
                return false;
            }
            result = new DeviceFirmwareVersion(version);
            return true;
        }

        /// <summary>
        /// Try to parse from a version array response
        /// </summary>
        public static bool TryParse(IEnumerable<byte> versionPartsEnumerable, out DeviceFirmwareVersion result)
        {
            if (versionPartsEnumerable == null)
            {
                result = null;
                return false;
            }
            var versionParts = versionPartsEnumerable.ToArray();
            if (versionParts == null)
            {
                result = null;
                return false;
            }

            // Only 2 or 3 bytes are accepted: [2, 9, 8] gives 2.9.8 and [2, 9] gives 2.9, while an
            // empty array or 4 bytes returns false.
            switch (versionParts.Length)
            {
                case 2:
                    {
                        result = new DeviceFirmwareVersion(new Version(versionParts[0], versionParts[1]));
                        return true;
                    }
                case 3:
                    {
                        result = new DeviceFirmwareVersion(new Version(versionParts[0], versionParts[1], versionParts[2]));
                        return true;
                    }
            }
            result = null;
            return false;
        }
        
        // DeviceFirmwareVersion members
        public byte Major => (byte)_version.Major;
        public byte Minor => (byte)_version.Minor;
        /// <summary>
        /// The casts keep only the low byte of each component; for a version built from two parts
        /// Version.Build is -1, which casts to 255 here.
        /// </summary>
        public byte Build => (byte)_version.Build;


        /// <summary>
        /// Gets a byte array of this firmware version
        /// </summary>
        public byte[] GetByteArray()
        {
            // Yields three bytes in MAJOR, MINOR, BUILD order, the same layout the byte-array
            // TryParse accepts, so 2.9.8 becomes [2, 9, 8].
            return new byte[] { Major, Minor, Build };
        }

        /// <summary>
        /// Get a string for internal use
        /// </summary>
        public string GetInternalString()
        {
            // Uses the unclipped Version components, e.g. "2_9_8"; MakeFilePath and the download
            // URL embed this form.
            return $"{_version.Major}_{_version.Minor}_{_version.Build}";
        }

        /// <summary>
        /// Returns a string for display
        /// </summary>
        public string GetDisplayString()
        {
            return $"{_version.Major}.{_version.Minor}.{_version.Build}";
        }

        public override string ToString()
        {
            return GetDisplayString();
        }

        //IComparable members
        public int CompareTo(DeviceFirmwareVersion other)
        {
            // Ordering follows Version: Major, then Minor, then Build, then Revision, with an
            // undefined component (-1) sorting before 0, so 2.9 is less than 2.9.0.
            return _version.CompareTo(other._version);
        }

        //IEquatable members
        public override bool Equals(object other)
        {
            // Uses the DeviceFirmwareVersion == operator, so this compares versions.
            return other is DeviceFirmwareVersion v && this == v;
        }

        public bool Equals(DeviceFirmwareVersion other)
        {
            // Equality uses Version equality, which is by component value.
            return this._version == other._version;
        }

        public override int GetHashCode()
        {
            // Hashes the same Version that Equals compares, so equal versions hash equally and
            // work as dictionary keys.
            return _version.GetHashCode();
        }

        public static bool operator ==(DeviceFirmwareVersion v1, DeviceFirmwareVersion v2)
        {
            // Two nulls compare equal, and one null against a non-null compares unequal.
            if (ReferenceEquals(v1, null))
            {
                return ReferenceEquals(v2, null);
            }
            if (ReferenceEquals(v2, null))
            {
                return ReferenceEquals(v1, null);
            }
            return v1._version == v2._version;
        }

        public static bool operator !=(DeviceFirmwareVersion v1, DeviceFirmwareVersion v2)
        {
            return !(v1 == v2);
        }

        public static bool operator <(DeviceFirmwareVersion v1, DeviceFirmwareVersion v2)
        {
            // The comparison operators all compare the wrapped Version values, passing null
            // through when either operand is null.
            return v1?._version < v2?._version;
        }

        public static bool operator >(DeviceFirmwareVersion v1, DeviceFirmwareVersion v2)
        {
            return v1?._version > v2?._version;
        }

        public static bool operator <=(DeviceFirmwareVersion v1, DeviceFirmwareVersion v2)
        {
            return v1?._version <= v2?._version;
        }
        public static bool operator >=(DeviceFirmwareVersion v1, DeviceFirmwareVersion v2)
        {
            return v1?._version >= v2?._version;
        }
    }

    /// <summary>
    /// A class to handle communication with the servers about firmware updates
    /// </summary>
    class FirmwareDownload : ConfigApi, INotifyPropertyChanged
    {
        /// <summary>
        /// Any server version below this value is replaced by it in GetCurrentVersionNumber.
        /// </summary>
        private DeviceFirmwareVersion conditionalMinimum = new DeviceFirmwareVersion(new Version(2, 9, 8));
        private DeviceFirmwareVersion latestServerVersion;
        public event PropertyChangedEventHandler PropertyChanged;

        public DeviceFirmwareVersion LatestServerVersion
        {
            get { return latestServerVersion; }
            private set
            {
                latestServerVersion = value;
                // PropertyChanged fires on every assignment, even when the new value equals the
                // old one.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LatestServerVersion)));
            }
        }

        #region Public Members
        /// <summary>
        /// Download the latest firmware for a given bank from our servers
        /// </summary>
        /// <param name="bank">The bank to get the firmware for</param>
        public async Task<bool> GetServerFirmware(int bank, bool forceDownload = false)
        {
            // The server version is fetched only when nothing is cached, so later calls reuse
            // LatestServerVersion until GetCurrentVersionNumber is called again.
            if (LatestServerVersion == null)
            {
                if (!await GetCurrentVersionNumber().ConfigureAwait(false))
                {
                    return false;
                }
            }

            return await DownloadFirmwareBank(bank, LatestServerVersion, forceDownload).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the current version number stored on the server.
        /// This does not give you the file contents, those are retreived via GetServerFirmware.
        /// </summary>
        /// <returns>Returns true if the version number was retrieved and stored in LatestServerVersion</returns>
        public async Task<bool> GetCurrentVersionNumber()
        {
            AppConfig appConfig;
            try
            {
                // Any exception from fetching the configuration is logged and turned into a false
                // result, leaving LatestServerVersion unchanged.
                appConfig = await GetAppConfig().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return false;
            }

            // A null configuration or an unparsable firmwareVersion also returns false without
            // touching LatestServerVersion; for example, a server value "2_9_5" parses to 2.9.5,
            // which is below 2.9.8, so 2.9.8 is stored.
            if (DeviceFirmwareVersion.TryParse(appConfig?.firmwareVersion, out var serverFirmwareVersion))
            {
                // Ugly hack to show an updated older unit
                if (serverFirmwareVersion < conditionalMinimum) LatestServerVersion = conditionalMinimum;
                else LatestServerVersion = serverFirmwareVersion;
                return true;
            }
            return false;
        }

        private async Task<bool> DownloadFirmwareBank(int bank, DeviceFirmwareVersion version, bool forceDownload = false)
        {
            // The file name is derived from bank and version, so an existing file for that pair
            // counts as already downloaded unless forceDownload is set.
            string filePath = MakeFilePath(bank, version);
            if (forceDownload || !File.Exists(filePath))
            {
                // The requested file name is built from LatestServerVersion, so for bank 1 and
                // 2.9.8 the query is "lb-gen2-fw_bank1_2_9_8.bin".
                string url = $"config/firmware?version=lb-gen2-fw_bank{bank}_{LatestServerVersion.GetInternalString()}.bin";
                var responseStream = await GetAsync(url).ConfigureAwait(false);
                // The endpoint answers with JSON holding a url, which is then downloaded to
                // filePath; exceptions from the request or deserialization are not caught here and
                // reach the caller.
                return await Downloader.Download((await DeserializeJsonAsync<FirmwareUrlResponse>(responseStream).ConfigureAwait(false)).url, filePath).ConfigureAwait(false);
            }
            return true;
        }
        #endregion

        public static string MakeFilePath(int bank, DeviceFirmwareVersion version)
        {
            // For bank 0 and version 2.9.8 this resolves "Firmware/lb-gen2-fw_bank0_2_9_8.bin"
            // through Files.GetFullPath.
            return Files.GetFullPath($"Firmware/lb-gen2-fw_bank{bank}_{version.GetInternalString()}.bin");
        }
    }

    /// <summary>
    /// Receives the url field from the firmware endpoint's JSON response, which
    /// DownloadFirmwareBank passes to Downloader.Download.
    /// </summary>
    class FirmwareUrlResponse
    {
        public string url = string.Empty;
    }
}
