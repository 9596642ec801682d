/*
 * Draws a circular progress ring with SkiaSharp: a full background track and a coloured arc whose
 * sweep is proportional to Progress, read as a percentage. Both colours are looked up by name in
 * the dark theme when the control is constructed. A null Progress hides the control, any change
 * forces a redraw, and the paint handler draws nothing while Progress has no value.
 */
using Galnovik.XamarinForms.Themes;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CommunityChallengeProgressRing : SKCanvasView
    {
        private readonly SKColor backgroundColor;
        private readonly SKColor fillColor;

        public CommunityChallengeProgressRing()
        {
            InitializeComponent();
            // If a theme colour name fails to parse, TryParse leaves that colour at its default
            // value.
            SKColor.TryParse(DarkTheme.GetColorByName("PrimaryMain"), out fillColor);
            SKColor.TryParse(DarkTheme.GetColorByName("NeutralsGray3"), out backgroundColor);
        }

        public static BindableProperty ProgressProperty = BindableProperty.Create(nameof(Progress), typeof(int?), typeof(CommunityChallengeProgressRing), default(int?), propertyChanged: ProgressPropertyChanged);
        public int? Progress
        {
            get => (int?)GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }

        private static void ProgressPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is CommunityChallengeProgressRing view)
            {
                // Visibility follows whether a value is present, and InvalidateSurface schedules
                // the repaint that picks up the new value.
                view.IsVisible = ((int?)newValue).HasValue;
                view.InvalidateSurface();
            }
        }

        private void ProgressRingPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            if (!Progress.HasValue)
            {
                return;
            }

            SKImageInfo skInfo = args.Info;
            SKCanvas skCanvas = args.Surface.Canvas;
            skCanvas.Clear();

            var backgroundPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 10,
                Color = backgroundColor,
                StrokeCap = SKStrokeCap.Round,
                IsAntialias = true
            };

            var fillPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 10,
                Color = fillColor,
                StrokeCap = SKStrokeCap.Round,
                IsAntialias = true
            };

            // The arc is inset by 5 on each side, half the 10-pixel stroke width, so the stroke
            // stays inside the canvas.
            SKRect scaleRect = new SKRect(5, 5,
                skInfo.Width - 5, skInfo.Height - 5);

            using (SKPath path = new SKPath())
            {
                path.AddArc(scaleRect, 0, 360);
                skCanvas.DrawPath(path, backgroundPaint);

                // Reset drops the track arc, so the second path holds only the progress arc.
                path.Reset();

                // The arc starts at -90 degrees, the top of the circle. A Progress of 25 gives a
                // sweep of 360 × 25 / 100 = 90 degrees, a quarter ring.
                path.AddArc(scaleRect, -90, 360 * (float)Progress / 100);
                skCanvas.DrawPath(path, fillPaint);
            }
        }
    }
}
