// Stand-in for Splat.Drawing on Android (not served here): BitmapLoader decodes PNG/JPEG (with SkiaSharp)
// into an Android.Graphics.Bitmap with real ARGB pixels; IBitmap.ToNative() gives its BitmapDrawable.
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Graphics.Drawables;
using SkiaSharp;

namespace Splat
{
    public interface IBitmap : IDisposable
    {
        float Width { get; }

        float Height { get; }
    }

    /// <summary>
    /// Only Load is declared in this stub; Splat's IBitmapLoader also offers LoadFromResource and
    /// Create.
    /// </summary>
    public interface IBitmapLoader
    {
        Task<IBitmap> Load(Stream sourceStream, float? desiredWidth, float? desiredHeight);
    }

    public static class BitmapLoader
    {
        public static IBitmapLoader Current =>
            Locator.Current.GetService<IBitmapLoader>() ?? throw new InvalidOperationException("No bitmap loader: call RegisterPlatformBitmapLoader first.");
    }

    public static class ServiceLocationDrawingInitialization
    {
        public static void RegisterPlatformBitmapLoader(this IMutableDependencyResolver resolver)
        {
            resolver.RegisterLazySingleton(() => new PlatformBitmapLoader(), typeof(IBitmapLoader));
        }
    }

    public static class BitmapMixins
    {
        public static Drawable ToNative(this IBitmap value) => new BitmapDrawable(((AndroidBitmap)value).Bitmap);
    }

    sealed class PlatformBitmapLoader : IBitmapLoader
    {
        public Task<IBitmap> Load(Stream sourceStream, float? desiredWidth, float? desiredHeight)
        {
            return Task.Run<IBitmap>(() =>
            {
                using (var codec = SKCodec.Create(sourceStream) ?? throw new IOException("The stream holds no image Skia can decode."))
                {
                    var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
                    var decoded = SKBitmap.Decode(codec, info);
                    // One desired side keeps the image's aspect ratio; none keeps its full size.
                    int width = (int)(desiredWidth ?? (desiredHeight.HasValue ? desiredHeight.Value * info.Width / info.Height : info.Width));
                    int height = (int)(desiredHeight ?? (desiredWidth.HasValue ? desiredWidth.Value * info.Height / info.Width : info.Height));
                    if (width != info.Width || height != info.Height)
                    {
                        var resized = decoded.Resize(info.WithSize(width, height), SKFilterQuality.Medium);
                        decoded.Dispose();
                        decoded = resized;
                    }
                    using (decoded)
                    {
                        var pixels = decoded.Pixels;
                        var argb = new int[pixels.Length];
                        for (int i = 0; i < pixels.Length; i++)
                            argb[i] = unchecked((int)(uint)pixels[i]);
                        return new AndroidBitmap(Bitmap.CreateBitmap(argb, width, height, Bitmap.Config.Argb8888));
                    }
                }
            });
        }
    }

    sealed class AndroidBitmap : IBitmap
    {
        public AndroidBitmap(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }

        public float Width => Bitmap.Width;

        public float Height => Bitmap.Height;

        public void Dispose() => Bitmap.Dispose();
    }
}
