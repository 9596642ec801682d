/*
 * Shows a user profile card whose picture, name, location, join date, premium tag, edit button,
 * follow button and follows-you tag are each driven by one bindable property. Every property's
 * change callback writes the new value directly onto a named child element, so the callbacks
 * depend on InitializeComponent having built those elements. Bindable properties invoke their
 * callback only when the stored value actually changes, so an element keeps its XAML state until a
 * non-default value arrives. On tablets the constructor enlarges text rows, the picture column and
 * the label fonts by half. The Following callback switches the follow button's icon, text, colors
 * and icon column width together.
 */
using System.Windows.Input;
using Galnovik.XamarinForms.Components;
using Galnovik.XamarinForms.Themes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserIdentityCard
    {
        /// <summary>
        /// ProfilePic is registered through nameof, but the other properties use string literals,
        /// and each literal must match its CLR property name for bindings and styles to resolve.
        /// </summary>
        public static BindableProperty ProfilePicProperty = BindableProperty.Create(nameof(ProfilePic), typeof(ImageSource), typeof(UserIdentityCard), null, BindingMode.OneWay, null, ProfilePicPropertyChanged);
        public static BindableProperty UsernameProperty = BindableProperty.Create("Username", typeof(string), typeof(UserIdentityCard), string.Empty, BindingMode.OneWay, null, UsernamePropertyChanged);
        public static BindableProperty LocationProperty = BindableProperty.Create("Location", typeof(string), typeof(UserIdentityCard), string.Empty, BindingMode.OneWay, null, LocationPropertyChanged);
        public static BindableProperty JoinedDateProperty = BindableProperty.Create("JoinedDate", typeof(string), typeof(UserIdentityCard), string.Empty, BindingMode.OneWay, null, JoinedDatePropertyChanged);
        public static BindableProperty IsPremiumProperty = BindableProperty.Create("IsPremium", typeof(bool), typeof(UserIdentityCard), false, BindingMode.OneWay, null, IsPremiumPropertyChanged);
        public static BindableProperty EditProfileCommandProperty = BindableProperty.Create("EditProfileCommand", typeof(ICommand), typeof(UserIdentityCard), null, BindingMode.OneWay, null, EditProfileCommandPropertyChanged);
        /// <summary>
        /// With OneWay, a binding delivers every later value, so view-model changes show or hide
        /// the follow button.
        /// </summary>
        public static BindableProperty HasFollowButtonProperty = BindableProperty.Create("HasFollowButton", typeof(bool), typeof(UserIdentityCard), false, BindingMode.OneWay, null, HasFollowButtonPropertyChanged);
        public static BindableProperty FollowingProperty = BindableProperty.Create("Following", typeof(bool), typeof(UserIdentityCard), false, BindingMode.OneWay, null, FollowingPropertyChanged);
        public static BindableProperty FollowCommandProperty = BindableProperty.Create("FollowCommand", typeof(ICommand), typeof(UserIdentityCard), null, BindingMode.OneWay, null, FollowCommandPropertyChanged);
        public static BindableProperty FollowsYouProperty = BindableProperty.Create("FollowsYou", typeof(bool), typeof(UserIdentityCard), false, BindingMode.OneWay, null, FollowsYouPropertyChanged);

        public UserIdentityCard()
        {
            // This must run before the tablet code below, because it creates the rows, column and
            // labels being resized.
            InitializeComponent();

            //! Device.Idiom Tablet Special Case
            if (Device.Idiom != TargetIdiom.Tablet)
                return;

            // Only the number is scaled and the unit type is kept. A 20-unit absolute row becomes
            // 30, and a star row keeps its star unit with a 1.5 times larger share.
            usernameRow.Height = new GridLength(1.5 * usernameRow.Height.Value, usernameRow.Height.GridUnitType);
            locationRow.Height = new GridLength(1.5 * locationRow.Height.Value, locationRow.Height.GridUnitType);
            joinedDateRow.Height = new GridLength(1.5 * joinedDateRow.Height.Value, joinedDateRow.Height.GridUnitType);
            premiumTagRow.Height = new GridLength(1.5 * premiumTagRow.Height.Value, premiumTagRow.Height.GridUnitType);
            profilePicColumn.Width = new GridLength(1.5 * profilePicColumn.Width.Value, profilePicColumn.Width.GridUnitType);
            // Each font grows by the same factor as its row, so a 14-point label becomes 21 and
            // still fits.
            usernameLabel.FontSize *= 1.5;
            locationLabel.FontSize *= 1.5;
            joinedDateLabel.FontSize *= 1.5;
            premiumLabel.FontSize *= 1.5;
        }

        /// <summary>
        /// These wrappers go through GetValue and SetValue, so assigning a property in code runs
        /// the same change callback as a binding does.
        /// </summary>
        public ImageSource ProfilePic
        {
            get => (ImageSource)GetValue(ProfilePicProperty);
            set => SetValue(ProfilePicProperty, value);
        }

        public string Username
        {
            get => (string)GetValue(UsernameProperty);
            set => SetValue(UsernameProperty, value);
        }

        public string Location
        {
            get => (string)GetValue(LocationProperty);
            set => SetValue(LocationProperty, value);
        }

        public string JoinedDate
        {
            get => (string)GetValue(JoinedDateProperty);
            set => SetValue(JoinedDateProperty, value);
        }

        public bool IsPremium
        {
            get => (bool)GetValue(IsPremiumProperty);
            set => SetValue(IsPremiumProperty, value);
        }

        public ICommand EditProfileCommand
        {
            get => (ICommand)GetValue(EditProfileCommandProperty);
            set => SetValue(EditProfileCommandProperty, value);
        }

        public bool HasFollowButton
        {
            get => (bool)GetValue(HasFollowButtonProperty);
            set => SetValue(HasFollowButtonProperty, value);
        }

        public bool Following
        {
            get => (bool)GetValue(FollowingProperty);
            set => SetValue(FollowingProperty, value);
        }

        public ICommand FollowCommand
        {
            get => (ICommand)GetValue(FollowCommandProperty);
            set => SetValue(FollowCommandProperty, value);
        }

        public bool FollowsYou
        {
            get => (bool)GetValue(FollowsYouProperty);
            set => SetValue(FollowsYouProperty, value);
        }

        /// <summary>
        /// A null source is passed through, which clears the image.
        /// </summary>
        private static void ProfilePicPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is UserIdentityCard userIdentityCard)
                userIdentityCard.userImage.Source = (ImageSource)newValue;
        }

        private static void UsernamePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // A null or empty name is ignored, so the label keeps its earlier text. The Start
            // alignment is applied only once a real name arrives.
            if (bindable is UserIdentityCard userIdentityCard && !string.IsNullOrEmpty((string)newValue))
            {
                userIdentityCard.usernameLabel.Text = (string)newValue;
                userIdentityCard.usernameLabel.HorizontalOptions = LayoutOptions.Start;
            }
        }

        private static void LocationPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is UserIdentityCard userIdentityCard))
                return;

            string location = (string)newValue;

            // Null, empty and whitespace-only values such as "  " all show the "- -" placeholder,
            // so the row never looks blank.
            if (string.IsNullOrWhiteSpace(location))
            {
                userIdentityCard.locationLabel.Text = "- -";
                return;
            }

            userIdentityCard.locationLabel.Text = location;
        }

        private static void JoinedDatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Unlike Username and Location, null or empty text is copied as it is, which blanks
            // the label.
            if (bindable is UserIdentityCard userIdentityCard)
                userIdentityCard.joinedDateLabel.Text = (string)newValue;
        }

        private static void IsPremiumPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // The premium tag's visibility follows the flag on every change, both on and off.
            if (bindable is UserIdentityCard userIdentityCard)
                userIdentityCard.premiumLabel.IsVisible = (bool)newValue;
        }

        private static void EditProfileCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // A null command is skipped. Once a command has been set, the edit icon stays visible
            // and the button keeps that command even if the binding later becomes null.
            if (bindable is UserIdentityCard userIdentityCard && newValue != null)
            {
                userIdentityCard.editIcon.IsVisible = true;
                userIdentityCard.editButton.Command = (ICommand)newValue;
            }
        }

        private static void HasFollowButtonPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // The button can be hidden again when the flag returns to false.
            if (bindable is UserIdentityCard userIdentityCard)
                userIdentityCard.followButton.IsVisible = (bool)newValue;
        }

        private static void FollowingPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is UserIdentityCard userIdentityCard))
                return;

            // Because the callback runs only on change, the XAML state is the not-following look
            // until Following first becomes true.
            bool following = (bool)newValue;

            // Both strings are embedded resource names, so renaming or moving either SVG file
            // means updating the matching string here.
            userIdentityCard.followIcon.ResourceId = following ? "velreza.Images.Endscreen.FollowingIcon.svg" : "velreza.Images.Endscreen.FollowIcon.svg";
            // The icon, label and outline share one color pair: PrimaryMain while following,
            // TextLightPrimary otherwise.
            userIdentityCard.followIcon.Color = following ? DarkTheme.GetXColorByName("PrimaryMain") : DarkTheme.GetXColorByName("TextLightPrimary");
            userIdentityCard.followLabel.Text = following ? "Following" : "Follow";
            userIdentityCard.followLabel.TextColor = following ? DarkTheme.GetXColorByName("PrimaryMain") : DarkTheme.GetXColorByName("TextLightPrimary");
            userIdentityCard.followButton.OutlineColor = following ? DarkTheme.GetXColorByName("PrimaryMain") : DarkTheme.GetXColorByName("TextLightPrimary");
            // The integers convert implicitly to absolute GridLength values, so the icon column is
            // 12 units wide while following and 17 otherwise.
            userIdentityCard.followIconColumn.Width = following ? 12 : 17;
        }

        private static void FollowCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // As with the edit command, a null value is ignored and the button keeps its previous
            // command.
            if (bindable is UserIdentityCard userIdentityCard && newValue != null)
                userIdentityCard.followButton.Command = (ICommand)newValue;
        }

        private static void FollowsYouPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // The follows-you tag is shown and hidden only by this flag and does not depend on
            // Following or HasFollowButton.
            if (bindable is UserIdentityCard userIdentityCard)
                userIdentityCard.followsYouLabel.IsVisible = (bool)newValue;
        }
    }
}
