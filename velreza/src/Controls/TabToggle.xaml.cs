/*
 * Builds a row of equal-width tabs inside this Grid, each made of a button in row 0 with a thin
 * colored line below it in row 1, and dims every tab except the selected one to opacity 0.3.
 * Setting Tabs creates the columns, buttons and lines and fills the buttons and lines lists.
 * ButtonText and ButtonCommands then label and wire those buttons by index, so Tabs must be set
 * first or they have nothing to apply to. The selected index is held in currentlySelected. A
 * button click and the ShowTab property both move it, by dimming the old index and brightening the
 * new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TabToggle : Grid
    {
        public static BindableProperty TabsProperty =
            BindableProperty.Create("Tabs", typeof(int), typeof(TabToggle), 0, BindingMode.OneWay, null, TabsPropertyChanged);

        public static BindableProperty ButtonTextProperty =
            BindableProperty.Create("ButtonText", typeof(List<string>), typeof(TabToggle), null, BindingMode.OneWay, null, ButtonTextPropertyChanged);

        public static BindableProperty ButtonCommandsProperty =
            BindableProperty.Create("ButtonCommands", typeof(List<ICommand>), typeof(TabToggle), null, BindingMode.OneWay, null, ButtonCommandsPropertyChanged);

        public static BindableProperty ShowTabProperty =
            BindableProperty.Create("ShowTab", typeof(int), typeof(TabToggle), 0, BindingMode.OneWay, null, ShowTabPropertyChanged);

        /// <summary>
        /// Index of the highlighted tab. It starts at 0 to match the first tab, which is built at
        /// full opacity. It indexes both buttons and lines, so the two lists must keep the same
        /// length and order.
        /// </summary>
        private int currentlySelected;

        private List<ToggleButton> buttons = new List<ToggleButton>();

        private List<ToggleLine> lines = new List<ToggleLine>();

        public TabToggle()
        {
            InitializeComponent();
        }

        public int Tabs
        {
            get => (int)GetValue(TabsProperty);
            set => SetValue(TabsProperty, value);
        }

        public List<string> ButtonText
        {
            get => (List<string>)GetValue(ButtonTextProperty);
            set => SetValue(ButtonTextProperty, value);
        }

        public List<ICommand> ButtonCommands
        {
            get => (List<ICommand>)GetValue(ButtonCommandsProperty);
            set => SetValue(ButtonCommandsProperty, value);
        }

        public int ShowTab
        {
            get => (int)GetValue(ShowTabProperty);
            set => SetValue(ShowTabProperty, value);
        }

        private static void TabsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is TabToggle toggle)
            {
                if(newValue != null)
                {
                    toggle.ColumnDefinitions.Clear();
                    toggle.ColumnDefinitions = new ColumnDefinitionCollection();

                    // For Tabs = 3 this runs three times. That gives three star columns, each one
                    // third of the width, and button/line pairs numbered 0, 1 and 2, with only the
                    // first at opacity 1.
                    for (int i = 0; i < (int)newValue; i++)
                    {
                        // Create column definition
                        var colDef = new ColumnDefinition
                        {
                            Width = new GridLength(1, GridUnitType.Star)
                        };
                        toggle.ColumnDefinitions.Add(colDef);

                        // Create toggle button
                        var button = new ToggleButton
                        {
                            BackgroundColor = Color.Transparent,
                            FontAttributes = FontAttributes.Bold,
                            FontSize = Device.Idiom == TargetIdiom.Tablet ? 22.5 : 15,
                            TextColor = Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("TextLightPrimary"),
                            Opacity = i == 0 ? 1 : 0.3,
                            Number = i
                        };
                        // All buttons share one handler, which tells them apart by the Number set
                        // above.
                        button.Clicked += toggle.ButtonClicked;
                        toggle.Children.Add(button);

                        Grid.SetRow(button, 0);
                        Grid.SetColumn(button, i);

                        // Add to list of current buttons
                        toggle.buttons.Add(button);

                        // Create line
                        var line = new ToggleLine
                        {
                            BackgroundColor = Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("PrimaryMain"),
                            HorizontalOptions = LayoutOptions.Fill,
                            VerticalOptions = LayoutOptions.End,
                            HeightRequest = 2,
                            Opacity = i == 0 ? 1 : 0.3,
                            Number = i
                        };
                        // The line shares the button's column but sits in row 1, where its 2-unit
                        // height and End alignment place it along the bottom as an underline.
                        toggle.Children.Add(line);

                        Grid.SetRow(line, 1);
                        Grid.SetColumn(line, i);

                        // Add to list of current lines
                        toggle.lines.Add(line);
                    }
                }
            }
        }

        private static void ButtonTextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is TabToggle toggle)
            {
                if (newValue != null)
                {
                    var list = (List<string>)newValue;
                    // Loops up to the smaller of the list length and the button count. With 4
                    // strings and 3 buttons only the first three are used; with fewer strings than
                    // buttons, the remaining buttons keep their current text.
                    for (int i = 0; i < (list.Count > toggle.buttons.Count ? toggle.buttons.Count : list.Count); i++)
                    {
                        toggle.buttons[i].Text = list[i];
                    }
                }
            }
        }

        private static void ButtonCommandsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is TabToggle toggle)
            {
                if (newValue != null)
                {
                    var list = (List<ICommand>)newValue;
                    // Uses the same limit as the text loop: commands past the button count are
                    // dropped, and buttons without an entry keep their current command.
                    for (int i = 0; i < (list.Count > toggle.buttons.Count ? toggle.buttons.Count : list.Count); i++)
                    {
                        toggle.buttons[i].Command = list[i];
                    }
                }
            }
        }

        /// <summary>
        /// ShowTab must be between 0 and Tabs - 1, and Tabs must already be set, because the new
        /// value is used directly as an index into buttons and lines.
        /// </summary>
        private static void ShowTabPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is TabToggle toggle)
            {
                if (oldValue != newValue)
                {
                    toggle.buttons[toggle.currentlySelected].Opacity = 0.3;
                    toggle.lines[toggle.currentlySelected].Opacity = 0.3;

                    toggle.currentlySelected = (int)newValue; 

                    toggle.buttons[toggle.currentlySelected].Opacity = 1;
                    toggle.lines[toggle.currentlySelected].Opacity = 1;
                }
            }
        }

        /// <summary>
        /// A click moves the highlight by updating currentlySelected directly; ShowTab is not
        /// written, so its bound value stays as it was.
        /// </summary>
        private void ButtonClicked(object sender, EventArgs e)
        {
            // Unselect current
            buttons[currentlySelected].Opacity = 0.3;
            lines[currentlySelected].Opacity = 0.3;

            // Select the one that was clicked
            var button = (ToggleButton)sender;
            // Number equals the button's position in the lists, so the same index also selects its
            // underline.
            currentlySelected = button.Number;
            button.Opacity = 1;
            lines[currentlySelected].Opacity = 1;
        }

        private class ToggleButton : Button
        {
            public int Number { get; set; }
        }

        private class ToggleLine : ContentView
        {
            public int Number { get; set; }
        }
    }
}
