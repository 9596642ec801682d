using Xamarin.Forms;

namespace Galnovik.XamarinForms.Effects
{
    /// <summary>
    /// The colour an image is tinted with (attached property); the platform draws the tint.
    /// </summary>
    public static class TintImageEffect
    {
        public static readonly BindableProperty TintColorProperty =
            BindableProperty.CreateAttached("TintColor", typeof(Color), typeof(TintImageEffect), Color.Default);

        public static Color GetTintColor(BindableObject view)
        {
            return (Color)view.GetValue(TintColorProperty);
        }

        public static void SetTintColor(BindableObject view, Color value)
        {
            view.SetValue(TintColorProperty, value);
        }
    }
}
