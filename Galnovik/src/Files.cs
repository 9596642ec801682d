using System;
using System.IO;

namespace Galnovik
{
    /// <summary>
    /// The app's private data folder. Relative paths (users.json, Tracks/..., Firmware/...) are
    /// rooted there; the folder is VELREZA_APP_DATA when set, else ~/.local/share/velreza.
    /// </summary>
    public static class Files
    {
        static string Root
        {
            get
            {
                var root = Environment.GetEnvironmentVariable("VELREZA_APP_DATA");
                if (string.IsNullOrEmpty(root))
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "velreza");
                // A phone's app-data folder always exists.
                Directory.CreateDirectory(root);
                return root;
            }
        }

        public static string GetFullPath(string relativePath)
        {
            return Path.Combine(Root, relativePath);
        }

        public static bool Exists(string relativePath)
        {
            return File.Exists(GetFullPath(relativePath));
        }
    }
}
