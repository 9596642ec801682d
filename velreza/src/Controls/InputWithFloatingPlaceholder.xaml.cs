/*
 * Wraps an input element and a smaller floating placeholder inside a Grid, and exposes bindable
 * properties that pass each value on to one or both of these children, which are declared in the
 * XAML half of this class. Property-changed callbacks push the values down: text, color, password
 * and keyboard options go to the input, while placeholder text, placeholder color, font family and
 * a scaled font size also go to the floating placeholder. Text flows both ways: the TwoWay Text
 * property writes into the input, and inputTextChanged writes the input's edits back into Text.
 * The floating placeholder is shown only while the text is non-empty.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InputWithFloatingPlaceholder : Grid {

        /// <summary>
        /// Binds two-way by default, so a bound view model receives what the user types as well as
        /// setting what is shown.
        /// </summary>
        public static readonly BindableProperty TextProperty =
         BindableProperty.Create(
         "Text",
         typeof(string),
         typeof(InputWithFloatingPlaceholder),
         defaultValue: string.Empty,
         defaultBindingMode: BindingMode.TwoWay,
         propertyChanged: TextPropertyChanged);

        public string Text {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// Runs after Text changes, whether it was set from a binding or from inputTextChanged. It
        /// copies the string into the input and updates the floating placeholder's visibility, so
        /// an empty string or null hides it.
        /// </summary>
        private static void TextPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            InputWithFloatingPlaceholder sender = (InputWithFloatingPlaceholder)bindable;
            if (bindable != null) {
                string newText = (string)newValue;
                sender.input.Text = newText;
                sender.floatingPlaceholder.IsVisible = !String.IsNullOrEmpty(newText);
            }
        }

        public static readonly BindableProperty TextColorProperty =
         BindableProperty.Create(
         "TextColor",
         typeof(Color),
         typeof(InputWithFloatingPlaceholder),
         defaultValue: Color.Default,
         defaultBindingMode: BindingMode.OneWay,
         propertyChanged: TextColorPropertyChanged);

        public Color TextColor {
            get => (Color)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        /// <summary>
        /// Changes only the input's text color; the floating placeholder takes its color from
        /// PlaceholderColor instead.
        /// </summary>
        private static void TextColorPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            InputWithFloatingPlaceholder sender = (InputWithFloatingPlaceholder)bindable;
            if (bindable != null) {
                sender.input.TextColor = (Color)newValue;
            }
        }

        public static readonly BindableProperty PlaceholderProperty =
          BindableProperty.Create(
          "Placeholder",
          typeof(string),
          typeof(InputWithFloatingPlaceholder),
          defaultValue: string.Empty,
          defaultBindingMode: BindingMode.OneWay,
          propertyChanged: PlaceholderPropertyChanged);

        public string Placeholder {
            get => (string)GetValue(PlaceholderProperty);
            set => SetValue(PlaceholderProperty, value);
        }

        /// <summary>
        /// Sets the same string as the input's own placeholder and as the floating placeholder's
        /// text, so the hint appears inside the empty input and then above it once text is entered.
        /// </summary>
        private static void PlaceholderPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            InputWithFloatingPlaceholder sender = (InputWithFloatingPlaceholder)bindable;
            if (bindable != null) {
                string newText = (string)newValue;
                sender.input.Placeholder = newText;
                sender.floatingPlaceholder.Text = newText;
            }
        }

        public static readonly BindableProperty PlaceholderColorProperty =
        BindableProperty.Create(
        "PlaceholderColor",
        typeof(Color),
        typeof(InputWithFloatingPlaceholder),
        defaultValue: Color.Default,
        defaultBindingMode: BindingMode.OneWay,
        propertyChanged: PlaceholderColorPropertyChanged);

        public Color PlaceholderColor {
            get => (Color)GetValue(PlaceholderColorProperty);
            set => SetValue(PlaceholderColorProperty, value);
        }

        /// <summary>
        /// One color serves both the inline placeholder and the floating placeholder, so the hint
        /// keeps its color when it moves.
        /// </summary>
        private static void PlaceholderColorPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            InputWithFloatingPlaceholder sender = (InputWithFloatingPlaceholder)bindable;
            if (bindable != null) {
                var color = (Color)newValue;
                sender.input.PlaceholderColor = color;
                sender.floatingPlaceholder.TextColor = color;
            }
        }

        /// <summary>
        /// Property-changed callbacks fire only when the value changes, so the default of 12 is not
        /// pushed to the children until FontSize is set to something else.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty =
       BindableProperty.Create(
       "FontSize",
       typeof(double),
       typeof(InputWithFloatingPlaceholder),
       defaultValue: 12.0,
       defaultBindingMode: BindingMode.OneWay,
       propertyChanged: FontSizePropertyChanged);

        public double FontSize {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        private static void FontSizePropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            InputWithFloatingPlaceholder sender = (InputWithFloatingPlaceholder)bindable;
            if (bindable != null) {
                var size = (double)newValue;
                sender.input.FontSize = size;
                // The floating placeholder is drawn at three quarters of the input's size, for
                // example 16 gives 12 and 20 gives 15.
                sender.floatingPlaceholder.FontSize = size * .75;
            }
        }

        public static readonly BindableProperty FontFamilyProperty =
        BindableProperty.Create(
        "FontFamily",
        typeof(string),
        typeof(InputWithFloatingPlaceholder),
        defaultValue: String.Empty,
        defaultBindingMode: BindingMode.OneWay,
        propertyChanged: FontFamilyPropertyChanged);

        public string FontFamily {
            get => (string)GetValue(FontFamilyProperty);
            set => SetValue(FontFamilyProperty, value);
        }

        private static void FontFamilyPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            InputWithFloatingPlaceholder sender = (InputWithFloatingPlaceholder)bindable;
            if (bindable != null) {
                var fonFamily = (string)newValue;
                sender.input.FontFamily = fonFamily;
                sender.floatingPlaceholder.FontFamily = fonFamily;
            }
        }

        /// <summary>
        /// Passed only to the input; the floating placeholder shows the placeholder text, never the
        /// entered value.
        /// </summary>
        public static readonly BindableProperty IsPasswordProperty =
        BindableProperty.Create(
        "IsPassword",
        typeof(bool),
        typeof(InputWithFloatingPlaceholder),
        defaultValue: false,
        defaultBindingMode: BindingMode.OneWay,
        propertyChanged: IsPasswordPropertyChanged);

        public bool IsPassword {
            get => (bool)GetValue(IsPasswordProperty);
            set => SetValue(IsPasswordProperty, value);
        }

        private static void IsPasswordPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            InputWithFloatingPlaceholder sender = (InputWithFloatingPlaceholder)bindable;
            if (bindable != null) {
                var isPassword = (bool)newValue;
                sender.input.IsPassword = isPassword;
            }
        }

        /// <summary>
        /// This property and IsTextPredictionEnabled below follow the same pattern: they default to
        /// false and go to the input alone.
        /// </summary>
        public static readonly BindableProperty IsSpellCheckEnabledProperty =
        BindableProperty.Create(
        "IsSpellCheckEnabled",
        typeof(bool),
        typeof(InputWithFloatingPlaceholder),
        defaultValue: false,
        defaultBindingMode: BindingMode.OneWay,
        propertyChanged: IsSpellCheckEnabledPropertyChanged);

        public bool IsSpellCheckEnabled {
            get => (bool)GetValue(IsSpellCheckEnabledProperty);
            set => SetValue(IsSpellCheckEnabledProperty, value);
        }

        private static void IsSpellCheckEnabledPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            InputWithFloatingPlaceholder sender = (InputWithFloatingPlaceholder)bindable;
            if (bindable != null) {
                var isSpellCheckEnabled = (bool)newValue;
                sender.input.IsSpellCheckEnabled = isSpellCheckEnabled;
            }
        }

        public static readonly BindableProperty IsTextPredictionEnabledProperty =
        BindableProperty.Create(
        "IsTextPredictionEnabled",
        typeof(bool),
        typeof(InputWithFloatingPlaceholder),
        defaultValue: false,
        defaultBindingMode: BindingMode.OneWay,
        propertyChanged: IsTextPredictionEnabledPropertyChanged);

        public bool IsTextPredictionEnabled {
            get => (bool)GetValue(IsTextPredictionEnabledProperty);
            set => SetValue(IsTextPredictionEnabledProperty, value);
        }

        private static void IsTextPredictionEnabledPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            InputWithFloatingPlaceholder sender = (InputWithFloatingPlaceholder)bindable;
            if (bindable != null) {
                var isTextPredictionEnabled = (bool)newValue;
                sender.input.IsTextPredictionEnabled = isTextPredictionEnabled;
            }
        }

        /// <summary>
        /// InitializeComponent builds the XAML children and assigns the input and
        /// floatingPlaceholder fields that every callback above dereferences.
        /// </summary>
        public InputWithFloatingPlaceholder() {
            InitializeComponent();
        }

        /// <summary>
        /// Takes the input's text-changed arguments and stores the new value in Text, which updates
        /// any two-way binding. Setting Text also runs TextPropertyChanged, which writes the same
        /// string back to the input and sets the same visibility.
        /// </summary>
        private void inputTextChanged(System.Object sender, Xamarin.Forms.TextChangedEventArgs e) {
            Text = e.NewTextValue;
            floatingPlaceholder.IsVisible = !String.IsNullOrEmpty(e.NewTextValue);
        }
    }
}
