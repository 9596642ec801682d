using System;
using System.Globalization;
using Xamarin.Forms;

namespace Galnovik.XamarinForms.Converters
{
    /// <summary>
    /// The selected tab (the bound value) and a tab's index (the ConverterParameter) to the tab's
    /// opacity: full when it is the selected tab, half otherwise.
    /// </summary>
    public class NavBarSelectedOpacityCoverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToInt32(value) == System.Convert.ToInt32(parameter) ? 1d : 0.5d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
