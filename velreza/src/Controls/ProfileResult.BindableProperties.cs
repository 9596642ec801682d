/*
 * Declares three bindable properties for the ProfileResult frame: a result entry, a delete command
 * and a tap command. Each uses one-time binding and a static change callback named after the
 * property, so setting a value runs that callback.
 */
using System.Windows.Input;
using Galnovik;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using velreza.Infrastructure;

namespace velreza.Controls
{
    public partial class ProfileResult : Frame
	{
        /// <summary>
        /// The default value is null, and null never differs from the default, so setting null to
        /// start with does not run ResultEntryPropertyChanged.
        /// </summary>
        public static BindableProperty ResultEntryProperty = BindableProperty.Create(nameof(ResultEntry), typeof(ResultEntry), typeof(ProfileResult), null, defaultBindingMode: BindingMode.OneTime, propertyChanged: ResultEntryPropertyChanged);
        public static BindableProperty DeleteCommandProperty = BindableProperty.Create(nameof(DeleteCommand), typeof(ICommand), typeof(ProfileResult), null, defaultBindingMode: BindingMode.OneTime, propertyChanged: DeleteCommandPropertyChanged);
        public static BindableProperty TapCommandProperty = BindableProperty.Create(nameof(TapCommand), typeof(ICommand), typeof(ProfileResult), null, defaultBindingMode: BindingMode.OneTime, propertyChanged: TapCommandPropertyChanged);

	}
}
