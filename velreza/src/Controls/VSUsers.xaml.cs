/*
 * Shows two users side by side: a name, an image and a win count for each, in a Grid whose child
 * elements come from the XAML part of this partial class. Each bindable property has a static
 * change callback that copies the new value onto one named child, or onto two for AspectType.
 * Bindings and callers write only to the bindable properties, so the children reflect them only
 * after a change has fired. Xamarin.Forms calls propertyChanged only when a value differs from the
 * previous one. A child therefore keeps its XAML value until its property is set to something
 * other than its default.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VSUsers : Grid
    {
        public VSUsers()
        {
            // Builds the XAML children that every callback below writes to, so the named fields
            // are only usable after this call.
            InitializeComponent();
        }

        /// <summary>
        /// Defaults to an empty string, and TwoWay lets a binding on this property push values back
        /// to its source as well as receive them.
        /// </summary>
        public static readonly BindableProperty ChallengerNameProperty =
            BindableProperty.Create(
                nameof(ChallengerName),
                typeof(string),
                typeof(VSUsers),
                string.Empty,
                BindingMode.TwoWay,
                propertyChanged: OnChallengerNamePropertyChanged);

        public string ChallengerName
        {
            get => (string)GetValue(ChallengerNameProperty);
            set => SetValue(ChallengerNameProperty, value);
        }

        /// <summary>
        /// Static, as BindableProperty requires, so it recovers the instance by casting the sender
        /// and does nothing if the sender is not a VSUsers.
        /// </summary>
        private static void OnChallengerNamePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as VSUsers;
            if (control != null)
            {
                // The cast passes a null string through, which clears the label's text.
                control.challengerName.Text = (string)newValue;
            }
        }

        /// <summary>
        /// Mirrors ChallengerName but feeds the second name label, which ChallengedColor also
        /// styles.
        /// </summary>
        public static readonly BindableProperty ChallengedNameProperty =
            BindableProperty.Create(
                nameof(ChallengedName),
                typeof(string),
                typeof(VSUsers),
                string.Empty,
                BindingMode.TwoWay,
                propertyChanged: OnChallengedNamePropertyChanged);

        public string ChallengedName
        {
            get => (string)GetValue(ChallengedNameProperty);
            set => SetValue(ChallengedNameProperty, value);
        }

        private static void OnChallengedNamePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as VSUsers;
            if (control != null)
            {
                control.challengedName.Text = (string)newValue;
            }
        }

        /// <summary>
        /// Win counts are stored as strings, so the caller formats the number, for example 3
        /// becomes "3", before setting it.
        /// </summary>
        public static readonly BindableProperty TheirWinsProperty =
           BindableProperty.Create(
               nameof(TheirWins),
               typeof(string),
               typeof(VSUsers),
               string.Empty,
               BindingMode.TwoWay,
               propertyChanged: OnTheirWinsPropertyChanged);

        public string TheirWins
        {
            get => (string)GetValue(TheirWinsProperty);
            set => SetValue(TheirWinsProperty, value);
        }

        /// <summary>
        /// Writes straight to the label text without parsing, so any string, including an empty
        /// one, is shown as given.
        /// </summary>
        private static void OnTheirWinsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as VSUsers;
            if (control != null)
            {
                control.theirWins.Text = (string)newValue;
            }
        }
        /// <summary>
        /// Paired with TheirWins; the two labels are independent and neither value is compared with
        /// the other.
        /// </summary>
        public static readonly BindableProperty YourWinsProperty =
            BindableProperty.Create(
                nameof(YourWins),
                typeof(string),
                typeof(VSUsers),
                string.Empty,
                BindingMode.TwoWay,
                propertyChanged: OnYourWinsPropertyChanged);

        public string YourWins
        {
            get => (string)GetValue(YourWinsProperty);
            set => SetValue(YourWinsProperty, value);
        }

        private static void OnYourWinsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as VSUsers;
            if (control != null)
            {
                control.yourWins.Text = (string)newValue;
            }
        }

        /// <summary>
        /// Defaults to null, so setting null later raises no change and leaves whatever source the
        /// image already shows.
        /// </summary>
        public static readonly BindableProperty ChallengerImageProperty =
            BindableProperty.Create(
                nameof(ChallengerImage),
                typeof(ImageSource),
                typeof(VSUsers),
                null,
                BindingMode.TwoWay,
                propertyChanged: OnChallengerImagePropertyChanged);

        public ImageSource ChallengerImage
        {
            get => (ImageSource)GetValue(ChallengerImageProperty);
            set => SetValue(ChallengerImageProperty, value);
        }

        /// <summary>
        /// A null new value, which can occur when a source is replaced with null, clears the image.
        /// </summary>
        private static void OnChallengerImagePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as VSUsers;
            if (control != null)
            {
                control.challengerImage.Source = (ImageSource)newValue;
            }
        }

        public static readonly BindableProperty ChallengedImageProperty =
            BindableProperty.Create(
                nameof(ChallengedImage),
                typeof(ImageSource),
                typeof(VSUsers),
                null,
                BindingMode.TwoWay,
                propertyChanged: OnChallengedImagePropertyChanged);

        public ImageSource ChallengedImage
        {
            get => (ImageSource)GetValue(ChallengedImageProperty);
            set => SetValue(ChallengedImageProperty, value);
        }

        private static void OnChallengedImagePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as VSUsers;
            if (control != null)
            {
                control.challengedImage.Source = (ImageSource)newValue;
            }
        }


        /// <summary>
        /// Color is a value type, so the callback's unboxing cast cannot meet null; Transparent is
        /// the default and raises no callback if set again.
        /// </summary>
        public static readonly BindableProperty ChallengerColorProperty =
            BindableProperty.Create(
                nameof(ChallengerColor),
                typeof(Color),
                typeof(VSUsers),
                Color.Transparent,
                BindingMode.TwoWay,
                propertyChanged: OnChallengerColorPropertyChanged);

        public Color ChallengerColor
        {
            get => (Color)GetValue(ChallengerColorProperty);
            set => SetValue(ChallengerColorProperty, value);
        }

        /// <summary>
        /// Only the name label takes this colour; the challenger's image and win label keep their
        /// own styling.
        /// </summary>
        private static void OnChallengerColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as VSUsers;
            if (control != null)
            {
                control.challengerName.TextColor = (Color)newValue;
            }
        }

        /// <summary>
        /// Works like ChallengerColor, but for the second name label.
        /// </summary>
        public static readonly BindableProperty ChallengedColorProperty =
            BindableProperty.Create(
                nameof(ChallengedColor),
                typeof(Color),
                typeof(VSUsers),
                Color.Transparent,
                BindingMode.TwoWay,
                propertyChanged: OnChallengedColorPropertyChanged);

        public Color ChallengedColor
        {
            get => (Color)GetValue(ChallengedColorProperty);
            set => SetValue(ChallengedColorProperty, value);
        }

        private static void OnChallengedColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as VSUsers;
            if (control != null)
            {
                control.challengedName.TextColor = (Color)newValue;
            }
        }

        /// <summary>
        /// One property sets the aspect rule for both user frames at once, starting at
        /// WidthControlsHeight.
        /// </summary>
        public static readonly BindableProperty AspectTypeProperty =
            BindableProperty.Create(
                nameof(AspectType),
                typeof(KeepAspectFrame.AspectTypes),
                typeof(KeepAspectFrame),
                KeepAspectFrame.AspectTypes.WidthControlsHeight,
                BindingMode.TwoWay,
                propertyChanged: OnAspectTypePropertyChanged);

        public KeepAspectFrame.AspectTypes AspectType
        {
            get => (KeepAspectFrame.AspectTypes)GetValue(AspectTypeProperty);
            set => SetValue(AspectTypeProperty, value);
        }

        /// <summary>
        /// The casts to VSUsers and to the enum follow the same pattern as the other callbacks.
        /// </summary>
        private static void OnAspectTypePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as VSUsers;
            if (control != null)
            {
                // Both frames get the same value, one after the other, so the two sides always
                // keep the same aspect rule.
                control.challengerFrame.AspectType = (KeepAspectFrame.AspectTypes)newValue;
                control.challengedFrame.AspectType = (KeepAspectFrame.AspectTypes)newValue;
            }
        }

    }
}
