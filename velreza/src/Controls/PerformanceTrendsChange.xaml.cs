/*
 * A layout control that shows a label and an arrow image for a text value and a signed integer
 * change. Setting Text copies it into the label. Setting Change picks the colour, arrow image and
 * rotation from the sign of the value, with colours looked up by name from DarkTheme. On tablets
 * the label font is enlarged once, at construction.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Galnovik.XamarinForms.Themes;

namespace velreza.Controls {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PerformanceTrendsChange : StackLayout {
        /// <summary>
        /// The changed callback runs only when the value actually changes, so until Text is set to
        /// something else the label keeps its XAML text.
        /// </summary>
        public static BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(PerformanceTrendsChange), string.Empty, BindingMode.OneWay, null, TextPropertyChanged);
        public string Text {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public PerformanceTrendsChange() {
            InitializeComponent();
            // Runs after InitializeComponent so that label exists; a 14-point font becomes 21.
            if (Device.Idiom == TargetIdiom.Tablet) {
                label.FontSize *= 1.5f;
            }
        }

        private static void TextPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            var view = (PerformanceTrendsChange)bindable;
            if (view != null && newValue != null) {
                view.label.Text = (string)newValue;
            }
        }

        /// <summary>
        /// With a default of 0, the label and arrow keep their XAML styling until Change is first
        /// set to a non-zero value.
        /// </summary>
        public static BindableProperty ChangeProperty = BindableProperty.Create(nameof(Change), typeof(int), typeof(PerformanceTrendsChange), 0, BindingMode.OneWay, null, ChangePropertyChanged);
        public int Change {
            get => (int)GetValue(ChangeProperty);
            set => SetValue(ChangeProperty, value);
        }

        private static void ChangePropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            var view = (PerformanceTrendsChange)bindable;
            if (view != null && newValue != null) {
                var change = (int)newValue;
                if (change > 0) {
                    view.arrow.Color = DarkTheme.GetXColorByName("PrimaryMain");
                    view.label.TextColor = DarkTheme.GetXColorByName("PrimaryMain");
                    view.arrow.ResourceId = "velreza.Images.Controls.TrendArrow.svg";
                    view.arrow.Rotation = 0;
                }
                else if (change < 0) {
                    view.arrow.Color = DarkTheme.GetXColorByName("DifficultyAdvanced");
                    view.label.TextColor = DarkTheme.GetXColorByName("DifficultyAdvanced");
                    view.arrow.ResourceId = "velreza.Images.Controls.TrendArrow.svg";
                    // A negative change reuses the up-trend image and rotates it 180 degrees
                    // instead of loading a separate image.
                    view.arrow.Rotation = 180;
                }
                else {
                    view.arrow.Color = DarkTheme.GetXColorByName("NeutralsGray2");
                    view.label.TextColor = DarkTheme.GetXColorByName("NeutralsGray2");
                    // Rotation is not reset here, so after a negative value the equals image stays
                    // rotated 180 degrees.
                    view.arrow.ResourceId = "velreza.Images.Controls.TrendEquals.svg";
                }
            }
        }
    }
}
