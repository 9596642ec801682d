// Stand-in for Xamarin.Essentials (replaces the served package, whose platform calls throw): the members velreza calls.
// The app's folders are on disk under VELREZA_APP_DATA (default ~/.local/share/velreza).
using System;
using System.IO;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        /// <summary>The cache folder, made when first asked for, as the phone always has one.</summary>
        public static string CacheDirectory
        {
            get
            {
                var directory = Path.Combine(AppDataDirectory, "cache");
                Directory.CreateDirectory(directory);
                return directory;
            }
        }

        private static string AppDataDirectory
        {
            get
            {
                var directory = Environment.GetEnvironmentVariable("VELREZA_APP_DATA");
                return string.IsNullOrEmpty(directory)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "velreza")
                    : directory;
            }
        }
    }
}
