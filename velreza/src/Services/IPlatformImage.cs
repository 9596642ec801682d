using System.Threading.Tasks;
using Xamarin.Forms;

namespace Galnovik.Services
{
    /// <summary>
    /// Platform image work: downloads and decodes a bitmap to its pixels.
    /// </summary>
    public interface IPlatformImage
    {
        Task<BitmapData> GetBitmapData(string imageURI);
        BitmapData Convert(object nativeBitmap);
        void DontCastMediaElement(object player);
    }

    /// <summary>
    /// A decoded bitmap: its size and one packed ARGB int per pixel, row by row.
    /// </summary>
    public class BitmapData
    {
        public Size Size { get; }
        readonly int[] pixels;

        public BitmapData(Size size, int[] pixels)
        {
            Size = size;
            this.pixels = pixels;
        }

        /// <summary>
        /// The mean of each channel over the pixels inside the area (clipped to the bitmap);
        /// an area with no pixels gives Transparent.
        /// </summary>
        public Color GetAverageColor(Rectangle area)
        {
            int width = (int)Size.Width;
            int left = System.Math.Max(0, (int)area.X), top = System.Math.Max(0, (int)area.Y);
            int right = System.Math.Min(width, (int)area.Right), bottom = System.Math.Min((int)Size.Height, (int)area.Bottom);
            long a = 0, r = 0, g = 0, b = 0, count = 0;
            for (int y = top; y < bottom; y++)
            {
                for (int x = left; x < right; x++)
                {
                    int pixel = pixels[y * width + x];
                    a += (pixel >> 24) & 0xFF;
                    r += (pixel >> 16) & 0xFF;
                    g += (pixel >> 8) & 0xFF;
                    b += pixel & 0xFF;
                    count++;
                }
            }
            if (count == 0) return Color.Transparent;
            return Color.FromRgba((int)(r / count), (int)(g / count), (int)(b / count), (int)(a / count));
        }
    }
}
