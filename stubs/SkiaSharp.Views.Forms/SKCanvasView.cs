// Stand-in for SkiaSharp.Views.Forms (not served here): the members velreza calls.
// SKCanvasView repaints on the main thread after InvalidateSurface() or a size change, raising
// PaintSurface over a real SkiaSharp raster surface the size of the view (at least 1x1 before
// layout).
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKCanvasView : View
    {
        bool paintQueued;

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        public SKCanvasView()
        {
            SizeChanged += (sender, args) => InvalidateSurface();
        }

        public void InvalidateSurface()
        {
            if (paintQueued) return;
            paintQueued = true;
            Device.BeginInvokeOnMainThread(Paint);
        }

        void Paint()
        {
            paintQueued = false;
            var info = new SKImageInfo(Math.Max(1, (int)Math.Ceiling(Width)), Math.Max(1, (int)Math.Ceiling(Height)));
            using (var surface = SKSurface.Create(info))
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
        }
    }

    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }

    public static class Extensions
    {
        public static SKColor ToSKColor(this Color color) =>
            new SKColor((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
    }
}
