/*
 * Shows one content item as an image, a title and a subtext line, and hands a command to an inner
 * button. Three bindable properties drive it: setting Content fills the image and text, while
 * Command and CommandParameter are copied onto the button. On tablets, absolute row heights and
 * font sizes are scaled by 1.5. InitializeComponent must run before the rows are read, since
 * controlGrid comes from the XAML.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Galnovik.Services.Content;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SuggestedContent : Grid
    {
        public SuggestedContent()
        {
            InitializeComponent();

            // Only absolute rows are scaled because star and auto rows have no fixed value to
            // multiply; a 40-unit row becomes 60 on a tablet.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                foreach (var row in controlGrid.RowDefinitions)
                {
                    if (row.Height.IsAbsolute)
                    {
                        row.Height = new GridLength(row.Height.Value * 1.5, GridUnitType.Absolute);
                    }
                }
            }
        }

        /// <summary>
        /// ContentPropertyChanged runs on each change of this value and is the only place the image
        /// and text are filled.
        /// </summary>
        public static BindableProperty ContentProperty =
            BindableProperty.Create("Content", typeof(Galnovik.Services.Content.Content), typeof(SuggestedContent),
                default(Galnovik.Services.Content.Content), BindingMode.OneWay, null, ContentPropertyChanged);

        public Galnovik.Services.Content.Content Content
        {
            get => (Galnovik.Services.Content.Content)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public static BindableProperty CommandProperty =
            BindableProperty.Create("Command", typeof(ICommand), typeof(SuggestedContent),
                default(ICommand), BindingMode.OneWay, null, CommandPropertyChanged);

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public static BindableProperty CommandParameterProperty =
            BindableProperty.Create("CommandParameter", typeof(object), typeof(SuggestedContent),
                default(object), BindingMode.OneWay, null, CommandParameterPropertyChanged);

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        #region - PropertyChanged -

        /// <summary>
        /// A null Content changes nothing, so the previous image and text stay on screen.
        /// </summary>
        private static void ContentPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (SuggestedContent)bindable;
            var content = (Galnovik.Services.Content.Content)newValue;

            if (content != null)
            {
                control.image.Source = content.ImageURL;

                control.title.Text = content.Name;
                // The title is 14 on phones and 21 on tablets.
                control.title.FontSize = 14 * (Device.Idiom == TargetIdiom.Tablet ? 1.5f : 1);

                var subtext = content.Artist;
                // Endless and Striker items show only the artist. Other types append the type
                // name, with the bullet added only when there is an artist: artist "A" gives "A •
                // " followed by the type name, and an empty artist gives the type name alone.
                if (content.WorkoutType != ContentTypes.WorkoutTypes.Endless && content.WorkoutType != ContentTypes.WorkoutTypes.Striker)
                {
                    if (!string.IsNullOrEmpty(subtext))
                    {
                        subtext += " • ";
                    }
                    subtext += ContentTypes.ToString(content.WorkoutType, false);
                }

                control.subtext.Text = subtext;
                // The subtext is 11 on phones and 16.5 on tablets.
                control.subtext.FontSize = 11 * (Device.Idiom == TargetIdiom.Tablet ? 1.5f : 1);

                // Content fills the button's parameter only while the control has no
                // CommandParameter, so an explicit CommandParameter always wins, even one bound
                // before Content. Setting CommandParameter to null later lets the next Content
                // change fill it again.
                if (control.CommandParameter == null)
                {
                    control.button.CommandParameter = content;
                }
            }
        }

        private static void CommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (SuggestedContent)bindable;
            // A null value clears the button's command.
            control.button.Command = (ICommand)newValue;
        }

        private static void CommandParameterPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (SuggestedContent)bindable;
            // This overwrites any parameter that Content placed on the button.
            control.button.CommandParameter = newValue;
        }

        #endregion
    }
}
