// Stand-in for Sharpnado.MaterialFrame (not served here): the members velreza calls.
// A Xamarin.Forms Frame with the material theme, blur style and elevation settings; the blur and
// shadow drawing belong to the platform renderer, which this headless stand-in has none of.
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://sharpnado.com", "Sharpnado.MaterialFrame")]

namespace Sharpnado.MaterialFrame
{
    public class MaterialFrame : Frame
    {
        public enum Theme
        {
            Light,
            AcrylicBlur,
        }

        public enum BlurStyle
        {
            Light,
        }

        public static readonly BindableProperty MaterialThemeProperty = BindableProperty.Create(nameof(MaterialTheme), typeof(Theme), typeof(MaterialFrame), Theme.Light);
        public static readonly BindableProperty MaterialBlurStyleProperty = BindableProperty.Create(nameof(MaterialBlurStyle), typeof(BlurStyle), typeof(MaterialFrame), BlurStyle.Light);
        public static readonly BindableProperty ElevationProperty = BindableProperty.Create(nameof(Elevation), typeof(int), typeof(MaterialFrame), 0);

        public Theme MaterialTheme
        {
            get => (Theme)GetValue(MaterialThemeProperty);
            set => SetValue(MaterialThemeProperty, value);
        }

        public BlurStyle MaterialBlurStyle
        {
            get => (BlurStyle)GetValue(MaterialBlurStyleProperty);
            set => SetValue(MaterialBlurStyleProperty, value);
        }

        public int Elevation
        {
            get => (int)GetValue(ElevationProperty);
            set => SetValue(ElevationProperty, value);
        }
    }
}
