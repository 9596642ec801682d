/*
 * Convert passes the enum through Convert.ToInt32, so a member numbered 2 becomes 2. ConvertBack
 * uses Enum.ToObject, which returns any number as TEnum, even one no member has.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Galnovik.XamarinForms.Converters
{
    /// <summary>
    /// An enum value to its number and back.
    /// </summary>
    public class EnumConverter<TEnum> : IValueConverter where TEnum : struct, Enum
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToInt32(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (TEnum)Enum.ToObject(typeof(TEnum), value);
        }
    }
}
