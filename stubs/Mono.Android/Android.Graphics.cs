// Stand-in for Mono.Android's Android.Graphics: Color, Bitmap with real ARGB pixels, and the drawables velreza uses.
using System;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        public static Color White => new Color(unchecked((int)0xFFFFFFFF));
    }

    public struct AndroidBitmapInfo
    {
        public uint Width;
        public uint Height;
    }

    public sealed class Bitmap : Java.Lang.Object
    {
        readonly int[] colors;

        Bitmap(int[] colors, int width, int height)
        {
            this.colors = colors;
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }

        /// <summary>A bitmap of width × height non-premultiplied ARGB colours, row by row.</summary>
        public static Bitmap CreateBitmap(int[] colors, int width, int height, Config config)
        {
            return new Bitmap((int[])colors.Clone(), width, height);
        }

        public AndroidBitmapInfo GetBitmapInfo() => new AndroidBitmapInfo { Width = (uint)Width, Height = (uint)Height };

        /// <summary>Copies the ARGB colours of the rectangle (x, y, width, height) into pixels, rows stride apart from offset.</summary>
        public void GetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
        {
            if (x < 0 || y < 0 || width < 0 || height < 0 || x + width > Width || y + height > Height)
                throw new ArgumentException("x, y, width, height are outside the bitmap");
            for (int row = 0; row < height; row++)
                Array.Copy(colors, (y + row) * Width + x, pixels, offset + row * stride, width);
        }

        public sealed class Config : Java.Lang.Object
        {
            Config()
            {
            }

            public static Config Argb8888 { get; } = new Config();
        }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }
    }

    public class GradientDrawable : Drawable
    {
        /// <summary>Headless: nothing is drawn.</summary>
        public void SetCornerRadii(float[] radii)
        {
        }
    }
}
