/*
 * Frame renderer that gives LBFrameCorners elements per-corner rounding on Android. Radii are
 * applied when the element is attached and again whenever the CornerRadius or LBFrameCorners
 * property changes. Each Forms corner value is converted to pixels and written to the native
 * GradientDrawable background; any other background is left unchanged.
 */
using System.ComponentModel;
using Android.Content;
using Android.Graphics.Drawables;
using velreza.Controls;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.AppCompat;
using ACR = Xamarin.Forms.Platform.Android.AppCompat;

using Xamarin.Forms;

namespace velreza.Droid
{
    public class LBFrameCornerRenderer : ACR.FrameRenderer
    {
        public LBFrameCornerRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Frame> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null && Control != null)
            {
                UpdateCornerRadius();
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == "CornerRadius" || e.PropertyName == "LBFrameCorners")
            {
                UpdateCornerRadius();
            }
        }

        private void UpdateCornerRadius()
        {

            // Get the native view's background
            if (Control.Background is GradientDrawable backgroundGradient)
            {
                // Set the background CornerRadii with the values from your Forms control
                CornerRadius? corners = (this.Element as LBFrameCorners)?.CornerRadius;
                // Other Frame types give null here, so they keep the base renderer's uniform
                // radius.
                if (corners == null) return;

                var topLeftCornerPixels = this.Context.ToPixels(corners.Value.TopLeft);
                var topRightCornerPixels = this.Context.ToPixels(corners.Value.TopRight);
                var bottomLeftCornerPixels = this.Context.ToPixels(corners.Value.BottomLeft);
                var bottomRightCornerPixels = this.Context.ToPixels(corners.Value.BottomRight);
                

                // GradientDrawable expects eight values, an x and a y radius for each corner, in
                // the order top-left, top-right, bottom-right, bottom-left. Each corner repeats
                // its value for a circular arc; for example, TopLeft 10 at density 2 gives 20, 20.
                backgroundGradient.SetCornerRadii(new[] {
                    topLeftCornerPixels, topLeftCornerPixels,
                    topRightCornerPixels, topRightCornerPixels,
                    bottomRightCornerPixels, bottomRightCornerPixels,
                    bottomLeftCornerPixels, bottomLeftCornerPixels
                });
            }
        }
    }
}
