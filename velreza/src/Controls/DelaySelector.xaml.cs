using System;
using Galnovik.XamarinForms.Components;
using Forms9Patch;
using Galnovik.XamarinForms.Themes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Windows.Input;

namespace velreza.Controls
{
#if !CSHARPPREVIEW
    [XamlCompilation(XamlCompilationOptions.Compile)]
#endif
    public partial class DelaySelector : Pill
    {
        public static BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(DelaySelector), default(ICommand), BindingMode.OneWay, null, CommandPropertyChanged, null, null);

        public DelaySelector()
        {
            InitializeComponent();
            PillRenderer.PadLeft = false;
            PillRenderer.PadRight = false;
        }


        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }
        private static void CommandPropertyChanged(BindableObject bindable, System.Object oldValue, System.Object newValue)
        {
            var DS = (DelaySelector)bindable;
            if (DS != null)
            {
                DS.noneButton.Command = (ICommand)newValue;
                DS.threeButton.Command = (ICommand)newValue;
                DS.tenButton.Command = (ICommand)newValue;
                DS.thirtyButton.Command = (ICommand)newValue;
            }
        }


        public static BindableProperty SelectedDelayProperty = BindableProperty.Create(nameof(SelectedDelay), typeof(int), typeof(DelaySelector), -1, BindingMode.OneWay, null, SelectedDelayPropertyChanged, null, null);
        public int SelectedDelay
        {
            get { return (int)GetValue(SelectedDelayProperty); }
            set { SetValue(SelectedDelayProperty, value); }
        }
        private static void SelectedDelayPropertyChanged(BindableObject bindable, System.Object oldValue, System.Object newValue)
        {
            var DS = (DelaySelector)bindable;

            if (DS != null)
            {
                int _newValue = (int)newValue;
                DS.noneLabel.TextColor = _newValue == 0? DarkTheme.GetXColorByName("TextLightPrimary") : DarkTheme.GetXColorByName("NeutralsGray2");
                DS.noneButton.OutlineColor = _newValue == 0? DarkTheme.GetXColorByName("PrimaryMain") : DarkTheme.GetXColorByName("NeutralsDark1");

                DS.threeLabel.TextColor = _newValue == 3 ? DarkTheme.GetXColorByName("TextLightPrimary") : DarkTheme.GetXColorByName("NeutralsGray2");
                DS.threeButton.OutlineColor = _newValue == 3 ? DarkTheme.GetXColorByName("PrimaryMain") : DarkTheme.GetXColorByName("NeutralsDark1");

                DS.tenLabel.TextColor = _newValue == 10 ? DarkTheme.GetXColorByName("TextLightPrimary") : DarkTheme.GetXColorByName("NeutralsGray2");
                DS.tenButton.OutlineColor = _newValue == 10 ? DarkTheme.GetXColorByName("PrimaryMain") : DarkTheme.GetXColorByName("NeutralsDark1");

                DS.thirtyLabel.TextColor = _newValue == 30 ? DarkTheme.GetXColorByName("TextLightPrimary") : DarkTheme.GetXColorByName("NeutralsGray2");
                DS.thirtyButton.OutlineColor = _newValue == 30 ? DarkTheme.GetXColorByName("PrimaryMain") : DarkTheme.GetXColorByName("NeutralsDark1");
            }
        }
    }
}
