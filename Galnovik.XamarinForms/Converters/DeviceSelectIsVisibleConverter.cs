using System;
using System.Globalization;
using Xamarin.Forms;

namespace Galnovik.XamarinForms.Converters
{
    /// <summary>
    /// The device-select screen's current layout (an enum, the bound value) and a layout's number
    /// (the ConverterParameter) to whether that layout's part shows: only when they are equal.
    /// </summary>
    public class DeviceSelectIsVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToInt32(value) == System.Convert.ToInt32(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
