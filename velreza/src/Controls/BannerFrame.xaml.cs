/*
 * Hosts caller-supplied content inside a grid drawn with a linear gradient, whose stop offsets and
 * start and end points are set per platform in the constructor. Setting BannerContent passes the
 * view to the inner bannerContent element. The brush's change handler snaps the gradient direction
 * back to the platform values whenever it is altered. Two slider handlers move the gradient stop
 * offsets at runtime.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.ComponentModel;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BannerFrame : Grid
    {
        /// <summary>
        /// Backing store for BannerContent; it defaults to null, binds one-way, and its change
        /// callback copies each non-null new view into the inner content holder.
        /// </summary>
        public static BindableProperty BannerContentProperty =
            BindableProperty.Create(
                nameof(BannerContent),
                typeof(View),
                typeof(BannerFrame),
                null,
                BindingMode.OneWay,
                null,
                BannerContentPropertyChanged);

        public BannerFrame()
        {
            InitializeComponent();

            var isIOS = Device.RuntimePlatform == Device.iOS;
            gradientStop1.Offset = isIOS ? (float)0.1 : (float)0.1;
            gradientStop2.Offset = isIOS ? (float)1 : (float)1;
            // Points are in the brush's relative 0-to-1 space. iOS runs from (0.45, 0.45) to (0.2,
            // 0.5), and other platforms from (0.4, 0.1) to (0.3, 1).
            linearGradientBrush.StartPoint = isIOS ? new Xamarin.Forms.Point(0.45, 0.45) : new Xamarin.Forms.Point(0.4, 0.1);
            linearGradientBrush.EndPoint = isIOS ? new Xamarin.Forms.Point(0.2, 0.5) : new Xamarin.Forms.Point(0.3, 1);

            // The handler is attached after the initial assignments, so only later changes to the
            // brush reach it.
            linearGradientBrush.PropertyChanged += LinearGradientBrushPropertyChanged;
        }

        /// <summary>
        /// Whenever StartPoint or EndPoint changes, both are reassigned to the same platform values
        /// the constructor used, which keeps the gradient direction fixed.
        /// </summary>
        private void LinearGradientBrushPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "StartPoint" || e.PropertyName == "EndPoint")
            {
                var isIOS = Device.RuntimePlatform == Device.iOS;
                linearGradientBrush.StartPoint = isIOS ? new Xamarin.Forms.Point(0.45, 0.45) : new Xamarin.Forms.Point(0.4, 0.1);
                linearGradientBrush.EndPoint = isIOS ? new Xamarin.Forms.Point(0.2, 0.5) : new Xamarin.Forms.Point(0.3, 1);
            }
        }

        public View BannerContent
        {
            get => (View)GetValue(BannerContentProperty);
            set => SetValue(BannerContentProperty, value);
        }

        private static void BannerContentPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var bannerFrame = bindable as BannerFrame;
            if (newValue == oldValue)
                return;

            // A null new value is ignored, so clearing BannerContent leaves the previously shown
            // view in place.
            if (newValue != null)
            {
                var bannerContent = newValue as View;
                bannerFrame.bannerContent.Content = bannerContent;
            }
        }

        /// <summary>
        /// Moves the first gradient stop to the slider's value, narrowing the double to the float
        /// that Offset takes.
        /// </summary>
        private void Slider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            gradientStop1.Offset = (float)e.NewValue;
        }

        /// <summary>
        /// Same as above, for the second gradient stop.
        /// </summary>
        private void Slider_ValueChanged_1(object sender, ValueChangedEventArgs e)
        {
            gradientStop2.Offset = (float)e.NewValue;
        }
    }
}
