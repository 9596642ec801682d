/*
 * Renders an SVG embedded as a manifest resource onto a Skia canvas, scaled to fit and tinted with
 * a single color. Setting ResourceId or Color calls InvalidateSurface, and the resulting
 * PaintSurface event runs OnPaintSurface, which reloads and redraws the SVG from scratch. Nothing
 * is cached between paints, so the resource is read again on every redraw.
 */
using System;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Svg.Skia;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SVGImage : SKCanvasView
    {
        /// <summary>
        /// An empty ResourceId is the default and makes the painter draw nothing.
        /// </summary>
        public static readonly BindableProperty ResourceIdProperty = BindableProperty.Create(nameof(ResourceId), typeof(string), typeof(SVGImage), string.Empty, BindingMode.TwoWay, propertyChanged: ResourceIdPropertyChanged);
        /// <summary>
        /// Transparent by default; with the SrcATop filter used in painting, a fully transparent
        /// color leaves the SVG's own colors unchanged.
        /// </summary>
        public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(SVGImage), Color.Transparent, BindingMode.TwoWay, propertyChanged: ColorPropertyChanged);

        public SVGImage()
        {
            BackgroundColor = Color.Transparent;
            // Painting happens only in this handler, which the canvas view calls whenever the
            // surface is invalidated.
            PaintSurface += OnPaintSurface;
        }

        public string ResourceId
        {
            get { return (string)GetValue(ResourceIdProperty); }
            set { SetValue(ResourceIdProperty, value); }
        }

        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        private static void ResourceIdPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var svgImage = (SVGImage)bindable;
            if (svgImage != null)
            {
                svgImage.ResourceId = (string)newValue;
                svgImage.InvalidateSurface();
            }
        }

        private static void ColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var svgImage = (SVGImage)bindable;
            var color = (Color)newValue;
            if (svgImage != null && svgImage.Color != color)
            {
                svgImage.Color = color;
            }
            svgImage.InvalidateSurface();
        }

        private void OnPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            var info = args.Info;
            var canvas = args.Surface.Canvas;
            // Clears to transparent first, so an empty ResourceId leaves a blank surface rather
            // than the previous image.
            canvas.Clear();

            if (string.IsNullOrEmpty(ResourceId))
            {
                return;
            }

            // SrcATop paints Color only where the SVG already has pixels and keeps the SVG's
            // alpha, so every shape becomes a flat tint of Color.
            var colorFilter = new SKPaint
            {
                ColorFilter = SKColorFilter.CreateBlendMode(Color.ToSKColor(), SKBlendMode.SrcATop)
            };

            // ResourceId must be the full manifest resource name within the assembly that defines
            // this control.
            using (var stream = this.GetType().Assembly.GetManifestResourceStream(ResourceId))
            {
                var svg = new SKSvg();
                svg.Load(stream);

                canvas.Translate(info.Width / 2f, info.Height / 2f);
                var bounds = svg.Drawable.Bounds;

                float xRatio = info.Width / bounds.Width;
                float yRatio = info.Height / bounds.Height;

                // The smaller ratio fits the whole drawing inside the view while keeping its
                // aspect; for a 200x100 view and 50x50 bounds, xRatio is 4, yRatio is 2, and the
                // SVG is drawn at 100x100.
                float ratio = Math.Min(xRatio, yRatio);

                canvas.Scale(ratio);
                // The origin was moved to the view's center before scaling, so shifting back by
                // half the bounds in drawing units centers the picture.
                canvas.Translate(-bounds.Width / 2f, -bounds.Height / 2f);

                canvas.DrawPicture(svg.Picture, colorFilter);
            }
        }
    }
}
