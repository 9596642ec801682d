using System;
using System.Globalization;
using Galnovik.XamarinForms.Themes;
using Xamarin.Forms;

namespace Galnovik.XamarinForms.Converters
{
    /// <summary>
    /// The selected index (the bound value) and an item's index (the ConverterParameter) to the
    /// item's colour: PrimaryMain when they are equal, NeutralsGray2 otherwise. A colour bound two
    /// way (SVGImage.Color) gives nothing back.
    /// </summary>
    public class DifficultySelectedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToInt32(value) == System.Convert.ToInt32(parameter)
                ? DarkTheme.GetXColorByName("PrimaryMain")
                : DarkTheme.GetXColorByName("NeutralsGray2");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
