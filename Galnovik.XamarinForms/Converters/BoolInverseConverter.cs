/*
 * Negates the bound bool in both directions, for example to hide a control while a flag is true. A
 * null or non-bool value makes the cast throw.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Galnovik.XamarinForms.Converters
{
    /// <summary>
    /// true ↔ false, both ways.
    /// </summary>
    public class BoolInverseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
