using System;
using System.Globalization;
using Xamarin.Forms;

namespace Galnovik.XamarinForms.Converters
{
    /// <summary>
    /// Whether playback is paused to the resource id of the pause button's image: the play image
    /// while paused (a tap resumes), the pause image while playing.
    /// </summary>
    public class PauseButtonImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value ? "velreza.Images.Playback.PlayButton.svg" : "velreza.Images.Playback.PauseButton.svg";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
