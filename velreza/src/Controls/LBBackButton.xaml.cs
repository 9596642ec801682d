/*
 * Back-button grid control that exposes a bindable command and enlarges its image on tablets.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace velreza.Controls
{
    public partial class LBBackButton : Grid
    {
        /// <summary>
        /// Defaults to two-way binding, and each change of value runs HandleCommandPropertyChanged.
        /// </summary>
        public static BindableProperty CommandProperty = BindableProperty.Create(nameof(Command),
            typeof(ICommand),
            typeof(LBBackButton),
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: HandleCommandPropertyChanged);

        public ICommand Command
        {
            get => (ICommand) GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public LBBackButton()
        {
            InitializeComponent();

            // This must follow InitializeComponent, which creates the image. On tablets the
            // image's size from XAML is scaled by 1.5, so 24 becomes 36.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                image.HeightRequest *= 1.5;
                image.WidthRequest *= 1.5;
            }
        }

        private static void HandleCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Other bindable types are ignored.
            if (bindable is LBBackButton button)
            {
                button.Command = (ICommand) newValue;
            }
        }
    }
}
