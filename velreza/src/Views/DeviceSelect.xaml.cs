/*
 * Code-behind for a page that paints two progress-driven animations with SkiaSharp. Each paint
 * handler casts its sender to AnimatableCanvas, clears the canvas and reads CurrentProgress to
 * decide how much to draw. The pairing handler draws a growing row of dashes, and the success
 * handler grows six blurred green strokes from their start points. A static converter instance for
 * DeviceSelectViewModel.Layout values is also exposed on the page.
 */
using Forms9Patch;
using Galnovik.XamarinForms.Converters;
using velreza.Controls;
using velreza.ViewModels;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Color = Xamarin.Forms.Color;
using View = Xamarin.Forms.View;

namespace velreza.Views
{
    public partial class DeviceSelect : TopBarPageBase
    {
        /// <summary>
        /// An empty subclass that closes the generic EnumConverter over Layout, giving a concrete,
        /// non-generic type to reference.
        /// </summary>
        public class DeviceSelectEnumConverter : EnumConverter<DeviceSelectViewModel.Layout>
        {
            
        }
        
        public static DeviceSelectEnumConverter LayoutEnumConverter = new DeviceSelectEnumConverter();
        
        public DeviceSelect()
        {
            // Builds the page from its XAML, so it must run before any named element is used.
            InitializeComponent();
        }

        private void PairingOnPaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            var surface = e.Surface;
            var canvas = surface.Canvas;
            float width = canvas.LocalClipBounds.Width;
            canvas.Clear();
            // The handler only works when attached to an AnimatableCanvas; any other sender throws
            // InvalidCastException here.
            var animatableCanvas = (AnimatableCanvas)sender;
            // This is the dash count at full progress, one per ten units of width.
            float actual = width / 10;
            using (var barPaint = new SKPaint())
            {
                barPaint.Color = new SKColor(196, 196, 196);
                barPaint.StrokeWidth = 5;
                barPaint.StrokeCap = SKStrokeCap.Round;
                barPaint.Style = SKPaintStyle.Stroke;
                barPaint.IsAntialias = true;
                // The number of dashes is progress times width/10. For example, a width of 200 at
                // progress 0.5 gives i < 10, so dashes 0 to 9 are drawn.
                for (float i = 0; i < (animatableCanvas.CurrentProgress * actual); i++)
                {
                    // Each dash is 10 units long and starts 20 units after the previous one, along
                    // y = 0. Dash 9 spans x 180 to 190.
                    canvas.DrawLine(new SKPoint((i*2)*10,0), new SKPoint(((i*2)*10)+10, 0), barPaint);
                }
            }
        }

        private void SuccessOnPaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            var surface = e.Surface;
            var canvas = surface.Canvas;
            canvas.Clear();
            var animatableCanvas = (AnimatableCanvas)sender;
            using (var gPath = new SKPaint())
            {
                gPath.Color = new SKColor(0x01, 0xaa, 0x1b);
                gPath.StrokeWidth = 5;
                gPath.StrokeCap = SKStrokeCap.Round;
                gPath.Style = SKPaintStyle.Stroke;
                // A blur with sigma 4 on both axes softens every stroke drawn with this paint.
                gPath.ImageFilter = SKImageFilter.CreateBlur(4, 4);
                gPath.IsAntialias = true;


                // All points are fractions of the clip bounds, so the figure scales with the
                // canvas size.
                var startX = canvas.LocalClipBounds.Width / 2;
                var startY = canvas.LocalClipBounds.Height * 0.3199f;
                var endX = canvas.LocalClipBounds.Width / 2;
                var endY = canvas.LocalClipBounds.Height * 0.134f;
                // Each stroke is drawn from its start point to start + (end - start) * progress,
                // so it grows as progress rises. On a canvas 100 high at progress 0.5, this
                // vertical stroke runs from y 31.99 to about 22.70.
                canvas.DrawLine(new SKPoint(startX, startY),
                    new SKPoint((float) (startX + ((endX - startX) * animatableCanvas.CurrentProgress)), (float) (startY + ((endY - startY) * animatableCanvas.CurrentProgress))), gPath);
                
                startX = canvas.LocalClipBounds.Width * 0.5388f;
                startY = canvas.LocalClipBounds.Height * 0.3323f;
                endX = canvas.LocalClipBounds.Width * 0.7864f;
                endY = canvas.LocalClipBounds.Height * 0.24f;
                canvas.DrawLine(new SKPoint(startX, startY), new SKPoint((float) (startX + ((endX - startX) * animatableCanvas.CurrentProgress)), (float) (startY + ((endY - startY) * animatableCanvas.CurrentProgress))),
                    gPath);
                
                startX = canvas.LocalClipBounds.Width * 0.4638f;
                startY = canvas.LocalClipBounds.Height * 0.3323f;
                endX = canvas.LocalClipBounds.Width * 0.2135f;
                endY = canvas.LocalClipBounds.Height * 0.24f;
                canvas.DrawLine(new SKPoint(startX, startY),
                    new SKPoint((float) (startX + ((endX - startX) * animatableCanvas.CurrentProgress)), (float) (startY + ((endY - startY) * animatableCanvas.CurrentProgress))), gPath);
                
                startX = canvas.LocalClipBounds.Width * 0.4638f;
                startY = canvas.LocalClipBounds.Height * 0.3602f;
                endX = canvas.LocalClipBounds.Width * 0.2135f;
                endY = canvas.LocalClipBounds.Height * 0.4534f;
                canvas.DrawLine(new SKPoint(startX, startY), new SKPoint((float) (startX + ((endX - startX) * animatableCanvas.CurrentProgress)), (float) (startY + ((endY - startY) * animatableCanvas.CurrentProgress))),
                    gPath);
                
                startX = canvas.LocalClipBounds.Width * 0.5362f;
                startY = canvas.LocalClipBounds.Height * 0.3602f;
                endX = canvas.LocalClipBounds.Width * 0.7864f;
                endY = canvas.LocalClipBounds.Height * 0.4534f;
                canvas.DrawLine(new SKPoint(startX, startY), new SKPoint((float) (startX + ((endX - startX) * animatableCanvas.CurrentProgress)), (float) (startY + ((endY - startY) * animatableCanvas.CurrentProgress))),
                    gPath);
                
                // The last stroke goes downward from the centre, mirroring the first stroke, which
                // went upward.
                startX = canvas.LocalClipBounds.Width / 2;
                startY = canvas.LocalClipBounds.Height * 0.3727f;;
                endX = canvas.LocalClipBounds.Width / 2;
                endY = canvas.LocalClipBounds.Height * 0.5602f;
                canvas.DrawLine(new SKPoint(startX, startY),
                    new SKPoint((float) (startX + ((endX - startX) * animatableCanvas.CurrentProgress)), (float) (startY + ((endY - startY) * animatableCanvas.CurrentProgress))), gPath);
            }
        }
    }
}
