/*
 * Draws a progress gauge on a SkiaSharp canvas, with a translucent white 270-degree track arc and
 * a green arc over it whose sweep is Progress times 270 degrees. Setting Progress invalidates the
 * surface, so the PaintSurface handler hooked up in the constructor redraws both arcs.
 */
using System;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace velreza.Controls
{
    public class FirmwareUpdateProgress : SKCanvasView
    {
        /// <summary>
        /// No clamping is applied: 0.5 sweeps 135 degrees, and values above 1 run past the track's
        /// end.
        /// </summary>
        public static BindableProperty ProgressProperty = BindableProperty.Create(
            nameof(FirmwareUpdateProgress.Progress),
            typeof(float),
            typeof(FirmwareUpdateProgress),
            0.0f,
            BindingMode.OneWay,
            propertyChanged: ProgressPropertyChanged);

        public FirmwareUpdateProgress()
        {
            PaintSurface += OnPaintSurface;
        }

        public float Progress
        {
            get => (float) GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }

        private static void ProgressPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var view = (FirmwareUpdateProgress) bindable;
            view?.InvalidateSurface();
        }

        private void OnPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            var info = args.Info;
            var canvas = args.Surface.Canvas;
            // Each invalidation repaints everything, so the previous frame is wiped first.
            canvas.Clear();

            // These two define where to arc around from and how much to arc
            var padding = 10f;
            // The 10-pixel inset keeps the 4-pixel stroke, centred on the path, inside the canvas.
            var rect = new SKRect(padding, padding, info.Width - padding, info.Height - padding);
            // Skia angles run clockwise from the positive x axis, so the arc starts at lower left
            // and ends at 405, which is 45 degrees (lower right), leaving a gap at the bottom.
            var start = 135f;
            var interval = 270f;

            var arcPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 4,
                Color = new SKColor(255, 255, 255, 179),
                StrokeCap = SKStrokeCap.Round,
                IsAntialias = true
            };

            var progressPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 4,
                Color = new SKColor(1, 170, 27),
                StrokeCap = SKStrokeCap.Round,
                IsAntialias = true
            };

            using (var path = new SKPath())
            {
                path.AddArc(rect, start, interval);
                canvas.DrawPath(path, arcPaint);

                // Clears the track arc so the second draw adds only the progress arc on top.
                path.Reset();
                path.AddArc(rect, start, Progress * interval);
                canvas.DrawPath(path, progressPaint);
            }
        }
    }
}
