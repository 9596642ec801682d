/*
 * Builds the sign-up form in code instead of markup and makes it the page's content. Each input is
 * bound by name to a SignUpViewModel property, so values move between the view model and the
 * fields without event handlers. The bindings name no source, so they resolve against whatever
 * binding context the page passes down to its children.
 */
using velreza.Controls;
using velreza.ViewModels;
using Prism.Navigation;
using Xamarin.Forms;

namespace velreza.Views
{
    public partial class SignUp : TopBarPageBase
    {
        public SignUp()
        {
            InitializeComponent();
            // This runs after InitializeComponent, so the form built in code replaces any Content
            // that the markup set.
            Content = CreateForm();
        }

        /// <summary>
        /// The method is static and never touches the page. Its bindings take effect only once the
        /// returned tree is attached and inherits the page's binding context.
        /// </summary>
        private static View CreateForm()
        {
            var firstNameEntry = new Entry { Placeholder = "First name" };
            // TwoWay binding writes each keystroke back to FirstName, and later changes to
            // FirstName show up in the field.
            firstNameEntry.SetBinding(Entry.TextProperty, nameof(SignUpViewModel.FirstName), BindingMode.TwoWay);

            var lastNameEntry = new Entry { Placeholder = "Last name" };
            lastNameEntry.SetBinding(Entry.TextProperty, nameof(SignUpViewModel.LastName), BindingMode.TwoWay);

            var usernameEntry = new Entry { Placeholder = "Username" };
            usernameEntry.SetBinding(Entry.TextProperty, nameof(SignUpViewModel.Username), BindingMode.TwoWay);

            var emailEntry = new Entry { Placeholder = "Email", Keyboard = Keyboard.Email };
            emailEntry.SetBinding(Entry.TextProperty, nameof(SignUpViewModel.Email), BindingMode.TwoWay);

            var passwordEntry = new Entry { Placeholder = "Password" };
            // No mode is given, so the default mode applies. PasswordVisibilityCommand changes
            // IsPasswordHidden, and that flag decides whether the text is masked.
            passwordEntry.SetBinding(Entry.IsPasswordProperty, nameof(SignUpViewModel.IsPasswordHidden));
            passwordEntry.SetBinding(Entry.TextProperty, nameof(SignUpViewModel.Password), BindingMode.TwoWay);

            var passwordVisibilityButton = new ImageButton
            {
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.Center
            };
            // Tapping the image runs the view model's command, and the icon shown comes from
            // PasswordVisibilityIcon.
            passwordVisibilityButton.SetBinding(ImageButton.CommandProperty, nameof(SignUpViewModel.PasswordVisibilityCommand));
            passwordVisibilityButton.SetBinding(ImageButton.SourceProperty, nameof(SignUpViewModel.PasswordVisibilityIcon));

            // The star column takes all width the button doesn't need, and the auto column is
            // sized to the button, so the button stays at the right edge.
            var passwordRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            // The arguments are column then row: the entry goes in column 0 and the button in
            // column 1, both in row 0.
            passwordRow.Children.Add(passwordEntry, 0, 0);
            passwordRow.Children.Add(passwordVisibilityButton, 1, 0);

            var marketingCheckBox = new CheckBox { VerticalOptions = LayoutOptions.Center };
            marketingCheckBox.SetBinding(CheckBox.IsCheckedProperty, nameof(SignUpViewModel.AcceptsMarketing), BindingMode.TwoWay);

            var marketingRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    marketingCheckBox,
                    new Label { Text = "Send me news and offers", VerticalOptions = LayoutOptions.Center }
                }
            };

            var signInButton = new Button { Text = "Already have an account? Sign in" };
            signInButton.SetBinding(Button.CommandProperty, nameof(SignUpViewModel.SignInCommand));

            // The ScrollView lets the form scroll when it is taller than the screen. The order of
            // Children sets the top-to-bottom order of the fields.
            return new ScrollView
            {
                Content = new StackLayout
                {
                    Padding = new Thickness(20),
                    Spacing = 12,
                    Children =
                    {
                        firstNameEntry,
                        lastNameEntry,
                        usernameEntry,
                        emailEntry,
                        passwordRow,
                        marketingRow,
                        signInButton
                    }
                }
            };
        }
    }
}
