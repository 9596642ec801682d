/*
 * Downloads an image from a URI and converts it into a BitmapData holding its size and an array of
 * ARGB pixel ints. GetBitmapData fetches the bytes with WebClient and decodes them through Splat's
 * bitmap loader, which the constructor registers for Android. It then hands the native drawable to
 * Convert.
 */
using System;
using Galnovik.Services;
using Splat;
using img = System.Drawing;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Net;
using Android.Graphics.Drawables;
using Android.Graphics;
using System.IO;

namespace velreza.Droid
{
    public class PlatformImage : IPlatformImage
    {
        public PlatformImage()
        {
            Splat.ServiceLocationDrawingInitialization.RegisterPlatformBitmapLoader(Locator.CurrentMutable);
        }

        public async Task<BitmapData> GetBitmapData(string imageURI)
        {
            // A null or empty URI returns null without making a request.
            if (string.IsNullOrEmpty(imageURI))
                return null;

            try
            {
                using (var wc = new WebClient())
                {
                    var bitmap = wc.DownloadData(imageURI);
                    using (var imageStream = new MemoryStream())
                    {
                        imageStream.Write(bitmap, 0, bitmap.Length);
                        imageStream.Seek(0, SeekOrigin.Begin);
                        var android = await BitmapLoader.Current.Load(imageStream, null, null);
                        return Convert(android.ToNative());
                    }
                }
            }
            catch
            {
                // Any download or decode failure also yields null, so callers get the same result
                // as for an empty URI.
                return null;
            }
        }

        public BitmapData Convert(object nativeBitmap)
        {
            var native = (nativeBitmap as BitmapDrawable).Bitmap;
            var info = native.GetBitmapInfo();
            // One int per pixel, row by row, with a stride equal to the width; for example, a
            // 20×10 image gives 200 entries.
            int[] bitmapPixels = new int[info.Width * info.Height];
            native.GetPixels(bitmapPixels, 0, (int)info.Width, 0, 0, (int)info.Width, (int)info.Height);
            var formsSize = new Size(info.Width, info.Height);
            return new BitmapData(formsSize, bitmapPixels);
        }
        public void DontCastMediaElement(object player)
        {
            // Always throws NotSupportedException on Android.
            throw new System.NotSupportedException();
        }
    }
}
