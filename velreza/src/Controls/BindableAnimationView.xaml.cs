/*
 * Wraps the Lottie AnimationView so that playback can be driven by data binding. Setting Playing
 * to true starts the animation and setting it to false stops it, through the property-changed
 * callback.
 */
using Lottie.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    /// <summary>
    ///
    ///  Lottie Resources:
    ///  https://www.lottiefiles.com/
    ///
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BindableAnimationView : AnimationView
    {
        /// <summary>
        /// Binds two-way so the source can read the value back. The default is false, and because
        /// the callback runs only on changes, the default alone calls neither play nor stop.
        /// </summary>
        public static BindableProperty PlayingProperty =
            BindableProperty.Create(
                nameof(Playing),
                typeof(bool),
                typeof(BindableAnimationView),
                false,
                BindingMode.TwoWay,
                null,
                PlayingPropertyChanged);

        public BindableAnimationView()
        {
            InitializeComponent();
        }

        public bool Playing
        {
            get => (bool)GetValue(PlayingProperty);
            set => SetValue(PlayingProperty, value);
        }

        private static void PlayingPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var animationView = bindable as BindableAnimationView;

            // Returns early when the object is not this control, so the play and stop calls below
            // are never made on a null reference.
            if (animationView == null)
                return;

            if (newValue == oldValue)
                return;

            if ((bool)newValue)
                animationView.PlayAnimation();
            else
                animationView.StopAnimation();
        }
    }
}
