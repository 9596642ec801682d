/*
 * Frame subclass that keeps a four-corner CornerRadius in its own bindable property and forces the
 * inherited single float radius to zero, so the base Frame itself draws square corners.
 */
using Xamarin.Forms;

namespace velreza.Controls
{
    public class LBFrameCorners : Frame
    {
        public static readonly BindableProperty CornerRadiusProperty =
            BindableProperty.Create(
                "LBFrameCorners",
                typeof(CornerRadius),
                typeof(LBFrameCorners));

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }
        public LBFrameCorners() : base()
        {
            base.CornerRadius = 0f;
        }

    }
}
