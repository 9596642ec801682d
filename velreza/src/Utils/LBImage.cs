/*
 * Maps dotted image resource names to file names and caches each result by its input name.
 */
using System.Collections.Generic;
using System.IO;

namespace velreza.Utils
{
    public static class LBImage
    {

        public static string Get(string image)
        {
            if (cache.TryGetValue(image, out string val))
            {
                return val;
            }

            // Dots in the name part become double underscores and the extension is kept:
            // Workout.FreestyleTile.png gives Workout__FreestyleTile.png.
            var filename = Path.GetFileNameWithoutExtension(image).Replace(".", "__") + Path.GetExtension(image);
            cache.Add(image, filename);
            return filename;
        }

        static Dictionary<string, string> cache = new Dictionary<string, string>();
    }
}
