/*
 * A Grid-based control that shows either a plain "Filter" label or a "Filtered" label with a count
 * badge, chosen by the bound workout count, and passes a bound command on to its inner pill
 * button. Setting NumOfWorkouts runs a callback that queues the layout changes on the main thread.
 * Setting Command copies the command onto the inner button. On tablets the constructor enlarges
 * the label font and the pill's column widths by half.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls {
    [XamlCompilationAttribute(XamlCompilationOptions.Compile)]
    public partial class FilterButton : Grid {
        
        public static BindableProperty NumOfWorkoutsProperty = BindableProperty.Create("NumOfWorkouts", typeof(int), typeof(FilterButton), defaultValue: ((int)(0)), defaultBindingMode: BindingMode.OneWay, validateValue: null, propertyChanged: NumOfWorkoutsPropertyChanged);

        public static BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(global::System.Windows.Input.ICommand), typeof(FilterButton), defaultValue: null, defaultBindingMode: BindingMode.OneWay, propertyChanged: CommandPropertyChanged);

        public FilterButton()
        {
            InitializeComponent();

            if(Device.Idiom == TargetIdiom.Tablet)
            {
                label.FontSize *= 1.5;

                foreach(ColumnDefinition column in pillGrid.ColumnDefinitions)
                {
                    // Each width is scaled by 1.5 and keeps its unit type, so an absolute 20
                    // becomes 30 and a 1* star column becomes 1.5*.
                    column.Width = new GridLength(1.5 * column.Width.Value, column.Width.GridUnitType);
                }
            }
        }

        public int NumOfWorkouts
        {
            get => (int)GetValue(NumOfWorkoutsProperty);
            set => SetValue(NumOfWorkoutsProperty, value);
        }

        private static void NumOfWorkoutsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            FilterButton filterButton = (FilterButton) bindable;

            if(newValue != null)
            {
                // Any nonzero value, including a negative one, takes this branch. For example, 5
                // gives the label "Filtered" in one column and a visible badge reading "5".
                if((int)newValue != 0)
                {
                    Device.BeginInvokeOnMainThread(() => {
                        filterButton.pillButton.PillRenderer.PadRight = false;
                        filterButton.label.Text = "Filtered";
                        Grid.SetColumnSpan(filterButton.label, 1);

                        filterButton.filteredSongCount.Text = ((int)newValue).ToString();
                        filterButton.circle.IsVisible = true;
                    });

                    
                }
                else
                {
                    // Zero turns right padding back on and widens the label back to three columns.
                    // It hides the badge but leaves its old count text in place.
                    Device.BeginInvokeOnMainThread(() => {
                        filterButton.pillButton.PillRenderer.PadRight = true;
                        filterButton.label.Text = "Filter";
                        Grid.SetColumnSpan(filterButton.label, 3);
                        filterButton.circle.IsVisible = false;
                    });

                }
            }
        }

        public global::System.Windows.Input.ICommand Command
        {
            get => (global::System.Windows.Input.ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        private static void CommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            FilterButton filterButton = (FilterButton)bindable;

            // A null command is ignored, so pillButton keeps whatever command it was last given.
            if (newValue != null)
            {
                filterButton.pillButton.Command = (global::System.Windows.Input.ICommand)newValue;
            }
        }
    }
}
