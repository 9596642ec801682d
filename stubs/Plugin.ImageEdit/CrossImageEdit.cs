// Stand-in for Plugin.ImageEdit (Xamarin.Plugin.ImageEdit, not served here): the members velreza calls.
// Decodes PNG/JPEG bytes with SkiaSharp; Crop and Resize change the image in place and return it
// (a width or height of 0 keeps the aspect ratio), ToPng encodes it.
using System;
using System.Threading.Tasks;
using SkiaSharp;

namespace Plugin.ImageEdit
{
    public static class CrossImageEdit
    {
        public static IImageEdit Current { get; } = new CoreImageEditor();
    }

    public interface IImageEdit
    {
        Task<IEditableImage> CreateImageAsync(byte[] imageArray);
    }

    public interface IEditableImage : IDisposable
    {
        int Width { get; }

        int Height { get; }

        IEditableImage Crop(int x, int y, int width, int height);

        IEditableImage Resize(int width, int height);

        byte[] ToPng();
    }

    public class CoreImageEditor : IImageEdit
    {
        public Task<IEditableImage> CreateImageAsync(byte[] imageArray) =>
            Task.Run(() => (IEditableImage)new EditableImage(SKBitmap.Decode(imageArray)));

        class EditableImage : IEditableImage
        {
            SKBitmap bitmap;

            public EditableImage(SKBitmap bitmap)
            {
                this.bitmap = bitmap;
            }

            public int Width => bitmap.Width;

            public int Height => bitmap.Height;

            public IEditableImage Crop(int x, int y, int width, int height)
            {
                var cropped = new SKBitmap(width, height);
                using (var canvas = new SKCanvas(cropped))
                    canvas.DrawBitmap(bitmap, new SKRect(x, y, x + width, y + height), new SKRect(0, 0, width, height));
                Replace(cropped);
                return this;
            }

            public IEditableImage Resize(int width, int height)
            {
                if (height == 0)
                    height = (int)Math.Round((double)bitmap.Height * width / bitmap.Width);
                else if (width == 0)
                    width = (int)Math.Round((double)bitmap.Width * height / bitmap.Height);
                Replace(bitmap.Resize(new SKImageInfo(width, height), SKFilterQuality.High));
                return this;
            }

            public byte[] ToPng()
            {
                using (var image = SKImage.FromBitmap(bitmap))
                using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                    return data.ToArray();
            }

            public void Dispose() => bitmap.Dispose();

            void Replace(SKBitmap next)
            {
                bitmap.Dispose();
                bitmap = next;
            }
        }
    }
}
