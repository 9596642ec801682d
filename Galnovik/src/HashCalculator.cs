using System;
using System.IO;
using System.Security.Cryptography;

namespace Galnovik
{
    public static class HashCalculator
    {
        /// <summary>
        /// True when the file exists and its SHA-1, as hex, equals sha1 (any letter case).
        /// </summary>
        public static bool MatchesHash(string filePath, string sha1)
        {
            if (sha1 == null || !File.Exists(filePath))
                return false;

            using (var stream = File.OpenRead(filePath))
            using (var hasher = SHA1.Create())
            {
                var hash = BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", string.Empty);
                return string.Equals(hash, sha1, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
