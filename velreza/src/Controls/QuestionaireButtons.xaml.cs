/*
 * Builds a grid of toggle buttons from a list of ButtonValue items, placing them left to right and
 * wrapping after Columns entries. A tap flips the tapped button's selected look and state. Unless
 * AllowMultipleSelection is set, the tap first clears every other selected button. Each button's
 * command parameter is a (Value, bool) tuple, where the bool is the opposite of that button's
 * current toggled state. Command is copied into buttons as they are built and pushed to existing
 * buttons when it changes, so it can be set before or after ButtonValues.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using System.Windows.Input;
using velreza.Resources.Fonts;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QuestionaireButtons : Grid
    {
        /// <summary>
        /// This is only a backing count. The Columns setter is what rebuilds the grid's column
        /// definitions.
        /// </summary>
        private uint columns;
        private Color textSelectedColor, textUnselectedColor, buttonSelectedColor, buttonUnselectedColor;

        public QuestionaireButtons()
        {
            // This sets the field directly and skips the setter, so no column definitions exist
            // until Columns is assigned.
            columns = 1;
            InitializeComponent();
            textUnselectedColor = Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("TextLightPrimary");
            textSelectedColor = Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("TextDarkPrimary");
            buttonUnselectedColor = Color.Transparent;
            buttonSelectedColor = Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("TextLightPrimary");
        }

        public bool AllowMultipleSelection { get; set; }

        public uint Columns
        {
            get { return columns; }
            set
            {
                // Each assignment clears and re-adds equal star-width columns, so setting 3 gives
                // three one-third-width columns. Setting 0 leaves no definitions at all.
                columns = value;
                ColumnDefinitions.Clear();
                for (int i = 0; i < columns; i++)
                {
                    ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                }
            }
        }

        public static BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(QuestionaireButtons), null, defaultBindingMode: BindingMode.OneTime, propertyChanged: CommandPropertyChanged);
        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }
        /// <summary>
        /// Every child is cast to ToggleButton, which holds for children added by BuildList.
        /// </summary>
        private static void CommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var buttons = (QuestionaireButtons)bindable;
            foreach (var x in buttons.Children)
            {
                ((ToggleButton)x).button.Command = (ICommand)newValue;
            }
        }

        public static BindableProperty ButtonValuesProperty = BindableProperty.Create(nameof(ButtonValues), typeof(IList<ButtonValue>), typeof(QuestionaireButtons), null, defaultBindingMode: BindingMode.OneTime, propertyChanged: ButtonValuesPropertyChanged);
        public IList<ButtonValue> ButtonValues
        {
            get { return (IList<ButtonValue>)GetValue(ButtonValuesProperty); }
            set { SetValue(ButtonValuesProperty, value); }
        }
        /// <summary>
        /// Assigning a new list rebuilds all buttons. Any toggled state the user set is lost, and
        /// the buttons start from each item's StartSelected again.
        /// </summary>
        private static void ButtonValuesPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var buttons = (QuestionaireButtons)bindable;
            buttons.BuildList((IList<ButtonValue>)newValue);
        }

        public class ButtonValue
        {
            public string Text;
            public object Value;
            public bool StartSelected;
        }
        private class ToggleButton : Grid
        {
            public Button button;
            public Label label;
            public Forms9Patch.Frame frame;
            public bool isToggled;
        }
        private void BuildList(IList<ButtonValue> list)
        {
            // BuildList enumerates the list without a null check.
            Children.Clear();

            int row = 0, column = 0;
            foreach (ButtonValue buttonValue in list)
            {
                // HeightRequest fixes each cell's button at 64 units. The isToggled flag is the
                // selection state that OnClicked reads and flips.
                var tButton = new ToggleButton { HeightRequest = 64, isToggled = buttonValue.StartSelected };
                CompressedLayout.SetIsHeadless(tButton, true);
                var button = new Button
                {
                    Command = Command,
                    CommandParameter = (buttonValue.Value, !buttonValue.StartSelected),
                    BackgroundColor = Color.Transparent
                };
                tButton.button = button;
                tButton.Children.Add(button);
                var frame = new Forms9Patch.Frame
                {
                    BackgroundColor = buttonValue.StartSelected ? buttonSelectedColor : buttonUnselectedColor,
                    BorderRadius = 4,
                    BorderWidth = 1.5f,
                    BorderColor = textUnselectedColor,
                    Padding = 0,
                    InputTransparent = true
                };
                tButton.Children.Add(frame);
                tButton.frame = frame;
                var label = new Label
                {
                    Text = buttonValue.Text,
                    TextColor = buttonValue.StartSelected ? textSelectedColor : textUnselectedColor,
                    FontSize = 17,
                    FontFamily = FontResource.GetFontByName(FontNameConstants.HEADER_TWO),
                    LineBreakMode = LineBreakMode.TailTruncation,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    InputTransparent = true,
                    Margin = new Thickness(5, 0)
                };
                frame.Content = label;
                tButton.label = label;
                // The sender's Parent is the ToggleButton, because the button was added as a
                // direct child of it.
                void OnClicked(object sender, EventArgs _)
                {
                    if (!AllowMultipleSelection)
                    {
                        // Comparing with the sender leaves the tapped button out. It then goes
                        // through the single toggle below, so tapping an already selected button
                        // deselects it.
                        foreach (ToggleButton c in Children.Where((x) => ((ToggleButton)x).isToggled && ((ToggleButton)x).button != sender))
                        {
                            c.isToggled = false;
                            // Item1 is the original Value. The bool is reset to true, meaning a
                            // later tap would select this button.
                            c.button.CommandParameter = (((ValueTuple<object, bool>)c.button.CommandParameter).Item1, !c.isToggled);
                            c.frame.BackgroundColor = buttonUnselectedColor;
                            c.label.TextColor = textUnselectedColor;
                        }
                    }
                    var tb = (ToggleButton)((Button)sender).Parent;
                    tb.isToggled = !tb.isToggled;
                    // Item1 is kept. A button that has just become selected now carries (Value,
                    // false).
                    tb.button.CommandParameter = (((ValueTuple<object, bool>)tb.button.CommandParameter).Item1, !tb.isToggled);
                    tb.frame.BackgroundColor = tb.isToggled ? buttonSelectedColor : buttonUnselectedColor;
                    tb.label.TextColor = tb.isToggled ? textSelectedColor : textUnselectedColor;
                }
                button.Clicked += OnClicked;
                // Each item goes into its own grid cell at the given column and row.
                Children.Add(tButton, column, row);
                tButton.RaiseChild(label);
                // With Columns 2 and three items, the cells are (0,0), (1,0) and (0,1). If Columns
                // is 0, the test is true every time, so each item lands in column 0 on a new row.
                column++;
                if (column >= Columns)
                {
                    column = 0;
                    row++;
                }
            }
        }
	}
}
