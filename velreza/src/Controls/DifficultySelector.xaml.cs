/*
 * A pill-shaped selector of four difficulty buttons (easy, medium, hard, expert) whose buttons and
 * labels are defined in XAML. Three bindable properties drive it. Command is copied onto every
 * button. SelectedDifficulty restyles the labels and outlines so that only the matching button
 * stands out. HasExpert grows or shrinks the grid by one column, moves the expert button into it
 * and, on non-tablet devices, resizes every label.
 */
using Galnovik.XamarinForms.Components;
using Galnovik.XamarinForms.Themes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DifficultySelector : Pill
    {
        public static BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(System.Windows.Input.ICommand),
            typeof(DifficultySelector), null, BindingMode.OneWay, null, CommandPropertyChanged);

        public DifficultySelector()
        {
            InitializeComponent();
            PillRenderer.PadLeft = false;
            PillRenderer.PadRight = false;
        }

        public System.Windows.Input.ICommand Command
        {
            get => (System.Windows.Input.ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        static void CommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is DifficultySelector control))
                return;
            // The cast passes null through, so clearing Command also clears it on all four
            // buttons.
            control.easyButton.Command = (System.Windows.Input.ICommand) newValue;
            control.mediumButton.Command = (System.Windows.Input.ICommand) newValue;
            control.hardButton.Command = (System.Windows.Input.ICommand) newValue;
            control.expertButton.Command = (System.Windows.Input.ICommand) newValue;
        }

        /// <summary>
        /// The default of -1 matches no button index. Xamarin does not call the changed callback
        /// for the default value, so nothing is highlighted here until a real value is set.
        /// </summary>
        public static BindableProperty SelectedDifficultyProperty = BindableProperty.Create(
            nameof(SelectedDifficulty),
            typeof(int),
            typeof(DifficultySelector), -1, BindingMode.OneWay, null, SelectedDifficultyPropertyChanged);

        public int SelectedDifficulty
        {
            get => (int)GetValue(SelectedDifficultyProperty);
            set => SetValue(SelectedDifficultyProperty, value);
        }

        static void SelectedDifficultyPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is DifficultySelector control))
                return;
            // Indexes 0 to 3 map to easy, medium, hard and expert. For example, 2 gives the hard
            // label TextLightPrimary and a PrimaryMain outline, while the other three get
            // NeutralsGray2 and NeutralsDark1. Any other value, such as -1, dims all four.
            var index = (int)newValue;
            control.easyLabel.TextColor = index == 0 ? DarkTheme.GetXColorByName("TextLightPrimary") : DarkTheme.GetXColorByName("NeutralsGray2");
            control.easyButton.OutlineColor = index == 0 ? DarkTheme.GetXColorByName("PrimaryMain") : DarkTheme.GetXColorByName("NeutralsDark1");
            
            control.mediumLabel.TextColor = index == 1 ? DarkTheme.GetXColorByName("TextLightPrimary") : DarkTheme.GetXColorByName("NeutralsGray2");
            control.mediumButton.OutlineColor = index == 1 ? DarkTheme.GetXColorByName("PrimaryMain") : DarkTheme.GetXColorByName("NeutralsDark1");
            
            control.hardLabel.TextColor = index == 2 ? DarkTheme.GetXColorByName("TextLightPrimary") : DarkTheme.GetXColorByName("NeutralsGray2");
            control.hardButton.OutlineColor = index == 2 ? DarkTheme.GetXColorByName("PrimaryMain") : DarkTheme.GetXColorByName("NeutralsDark1");

            control.expertLabel.TextColor = index == 3 ? DarkTheme.GetXColorByName("TextLightPrimary") : DarkTheme.GetXColorByName("NeutralsGray2");
            control.expertButton.OutlineColor = index == 3 ? DarkTheme.GetXColorByName("PrimaryMain") : DarkTheme.GetXColorByName("NeutralsDark1");
        }
        
        /// <summary>
        /// The callback runs only when the value actually changes. Each switch to true adds one
        /// column and each later switch to false removes the last one, so the column count returns
        /// to where it started.
        /// </summary>
        public static BindableProperty HasExpertProperty = BindableProperty.Create(
            nameof(HasExpert),
            typeof(bool),
            typeof(DifficultySelector), false, BindingMode.OneWay, null, HasExpertPropertyChanged);

        /**
         * The user has unlocked expert difficulty and should be able to access it
         */
        public bool HasExpert
        {
            get => (bool)GetValue(HasExpertProperty);
            set => SetValue(HasExpertProperty, value);
        }

        static void HasExpertPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is DifficultySelector control))
                return;
            if ((bool)newValue)
            {
                control.grid.ColumnDefinitions.Add(new ColumnDefinition()
                {
                    Width = new GridLength(1, GridUnitType.Star)
                });
                // The button is removed before Add places it at column 3, row 0, so it is never
                // added to the grid twice.
                control.grid.Children.Remove(control.expertButton);
                control.grid.Children.Add(control.expertButton, 3, 0);
                // With four columns, phone labels shrink to 12 so they fit. Tablets keep the sizes
                // set in XAML.
                if (Device.Idiom != TargetIdiom.Tablet)
                {
                    control.easyLabel.FontSize = 12;
                    control.mediumLabel.FontSize = 12;
                    control.hardLabel.FontSize = 12;
                    control.expertLabel.FontSize = 12;
                }

                control.expertButton.IsVisible = true;
            }
            else
            {
                control.expertButton.IsVisible = false;
                // Back to three columns, so phone labels return to 17.
                if (Device.Idiom != TargetIdiom.Tablet)
                {
                    control.easyLabel.FontSize = 17;
                    control.mediumLabel.FontSize = 17;
                    control.hardLabel.FontSize = 17;
                    control.expertLabel.FontSize = 17;
                }

                // The hidden button is moved into column 2 before the last column definition is
                // removed. This keeps its column index inside the three columns that remain.
                control.grid.Children.Remove(control.expertButton);
                control.grid.Children.Add(control.expertButton, 2, 0);
                control.grid.ColumnDefinitions.RemoveAt(control.grid.ColumnDefinitions.Count - 1);

            }
        }
    }
}
