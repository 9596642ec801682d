/*
 * A Xamarin.Forms grid row shows one leaderboard user's rank, picture, name and score, with a
 * follow/unfollow button and a tap target for that user. Data arrives either as a whole
 * LeaderboardUser through Entry, whose callback fills every label and sets Following, or through
 * the Rank, ProfileImage, Name and Score properties, which each write one label. Following decides
 * whether the follow button carries FollowCommand or UnfollowCommand: its callback swaps the icon
 * and re-runs both command callbacks. Those callbacks, and the CurrentUsername callback, read
 * Entry, so Entry needs a value before they run.
 */
using Galnovik.XamarinForms.Themes;
using Galnovik.Services.User;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Windows.Input;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LeaderboardEntry : Grid
    {
        /// <summary>
        /// Tracks the current highlight state so the Highlighted setter can scale the separator
        /// rows relative to it instead of from a fixed base.
        /// </summary>
        private bool highlighted = false;

        /// <summary>
        /// isLast gives the last row a bottom separator of 1.5 instead of 0.75, so the list ends
        /// with a heavier line.
        /// </summary>
        public LeaderboardEntry(bool isLast = false)
        {
            InitializeComponent();

            bottomSeperator.HeightRequest = isLast ? 1.5 : 0.75;

            // On tablets every column, font, button height and separator row is multiplied by 1.5
            // while its GridUnitType is kept. An absolute width of 40 becomes 60, and a star value
            // of 2 becomes 3 star.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                rankColumn.Width = new GridLength(1.5 * rankColumn.Width.Value, rankColumn.Width.GridUnitType);
                imageColumn.Width = new GridLength(1.5 * imageColumn.Width.Value, imageColumn.Width.GridUnitType);
                nameColumn.Width = new GridLength(1.5 * nameColumn.Width.Value, nameColumn.Width.GridUnitType);
                scoreColumn.Width = new GridLength(1.5 * scoreColumn.Width.Value, scoreColumn.Width.GridUnitType);
                followButtonColumn.Width = new GridLength(1.5 * followButtonColumn.Width.Value, followButtonColumn.Width.GridUnitType);
                rankLabel.FontSize *= 1.5;
                nameLabel.FontSize *= 1.5;
                scoreLabel.FontSize *= 1.5;
                followButton.HeightRequest *= 1.5;
                bottomSeperatorRow.Height = new GridLength(1.5 * bottomSeperatorRow.Height.Value, bottomSeperatorRow.Height.GridUnitType);
                topSeperatorRow.Height = new GridLength(1.5 * topSeperatorRow.Height.Value, topSeperatorRow.Height.GridUnitType);
            }
        }

        public bool Highlighted {
            get {
                return highlighted;
            }
            set {
                // The factor is 1 when the value is unchanged, so repeated sets never compound.
                // Turning the highlight on multiplies the separator rows by 2.66, and turning it
                // off divides by 2.66. A row of height 1 goes to 2.66 and back to 1.
                double factor = value == highlighted ? 1 : (value ? 2.66 : 1 / 2.66);
                highlighted = value;
                // Highlighting paints both separators and the rank text in PrimaryMain. Otherwise
                // the separators use NeutralsDark3 and the rank uses TextLightPrimary.
                bottomSeperator.BackgroundColor = value ? DarkTheme.GetXColorByName("PrimaryMain") : DarkTheme.GetXColorByName("NeutralsDark3");
                topSeperator.BackgroundColor = value ? DarkTheme.GetXColorByName("PrimaryMain") : DarkTheme.GetXColorByName("NeutralsDark3");
                bottomSeperatorRow.Height = new GridLength(factor * bottomSeperatorRow.Height.Value, bottomSeperatorRow.Height.GridUnitType);
                topSeperatorRow.Height = new GridLength(factor * topSeperatorRow.Height.Value, topSeperatorRow.Height.GridUnitType);
                rankLabel.TextColor = value ? DarkTheme.GetXColorByName("PrimaryMain") : DarkTheme.GetXColorByName("TextLightPrimary");
            }
        }

        public LeaderboardUser Entry
        {
            get => (LeaderboardUser)GetValue(EntryProperty);
            set => SetValue(EntryProperty, value);
        }

        public string Rank
        {
            get => (string)GetValue(RankProperty);
            set => SetValue(RankProperty, value);
        }

        public ImageSource ProfileImage
        {
            get => (ImageSource)GetValue(ProfileImageProperty);
            set => SetValue(ProfileImageProperty, value);
        }

        public string Name
        {
            get => (string)GetValue(NameProperty);
            set => SetValue(NameProperty, value);
        }

        public string Score
        {
            get => (string)GetValue(ScoreProperty);
            set => SetValue(ScoreProperty, value);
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

        public ICommand UnfollowCommand
        {
            get => (ICommand)GetValue(UnfollowCommandProperty);
            set => SetValue(UnfollowCommandProperty, value);
        }
        
        public ICommand TapUserCommand
        {
            get => (ICommand)GetValue(TapUserCommandProperty);
            set => SetValue(TapUserCommandProperty, value);
        }

        /// <summary>
        /// Every property here is registered TwoWay, so a change made inside the control, such as
        /// Following toggled by a click, flows back to a bound source.
        /// </summary>
        public static BindableProperty EntryProperty = BindableProperty.Create("Entry",
            typeof(LeaderboardUser), typeof(LeaderboardEntry), null, BindingMode.TwoWay, propertyChanged: EntryPropertyChanged);

        public static BindableProperty RankProperty = BindableProperty.Create("Rank",
            typeof(string), typeof(LeaderboardEntry), string.Empty, BindingMode.TwoWay, propertyChanged: RankPropertyChanged);

        public static BindableProperty ProfileImageProperty = BindableProperty.Create("ProfileImage",
            typeof(ImageSource), typeof(LeaderboardEntry), null, BindingMode.TwoWay, propertyChanged: ProfileImagePropertyChanged);

        public static BindableProperty NameProperty = BindableProperty.Create("Name",
            typeof(string), typeof(LeaderboardEntry), string.Empty, BindingMode.TwoWay, propertyChanged: NamePropertyChanged);

        public static BindableProperty ScoreProperty = BindableProperty.Create("Score",
            typeof(string), typeof(LeaderboardEntry), string.Empty, BindingMode.TwoWay, propertyChanged: ScorePropertyChanged);

        public static BindableProperty FollowingProperty = BindableProperty.Create("Following",
            typeof(bool), typeof(LeaderboardEntry), false, BindingMode.TwoWay, propertyChanged: FollowingPropertyChanged);

        public static BindableProperty FollowCommandProperty = BindableProperty.Create("FollowCommand",
            typeof(ICommand), typeof(LeaderboardEntry), null, BindingMode.TwoWay, propertyChanged: FollowCommandPropertyChanged);

        public static BindableProperty UnfollowCommandProperty = BindableProperty.Create("UnfollowCommand",
            typeof(ICommand), typeof(LeaderboardEntry), null, BindingMode.TwoWay, propertyChanged: UnfollowCommandPropertyChanged);
        
        public static BindableProperty TapUserCommandProperty = BindableProperty.Create("TapUserCommand",
            typeof(ICommand), typeof(LeaderboardEntry), null, BindingMode.TwoWay, propertyChanged: TapUserCommandPropertyChanged);

        /// <summary>
        /// Copies a whole LeaderboardUser into the child views. It writes the labels directly and
        /// does not update the Rank, Name or Score properties, so whichever of the two paths runs
        /// last decides what a label shows.
        /// </summary>
        static void EntryPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardEntry leaderboardEntryControl = bindable as LeaderboardEntry;

            // A null entry is ignored and leaves the previous row contents on screen.
            if(leaderboardEntryControl != null && newValue != null) {
                LeaderboardUser leaderboardUser = (LeaderboardUser)newValue;
                leaderboardEntryControl.rankLabel.Text = leaderboardUser.rank.ToString();
                leaderboardEntryControl.profileImage.Source = leaderboardUser.imageUrl;
                leaderboardEntryControl.nameLabel.Text = leaderboardUser.profileDisplayName;
                // "n0" groups thousands without decimals. For example, 12345 becomes "12,345" in a
                // culture that uses a comma separator.
                leaderboardEntryControl.scoreLabel.Text = leaderboardUser.score.ToString("n0");
                // Setting Following runs FollowingPropertyChanged only if the value actually
                // changes. That callback installs the matching follow or unfollow command.
                leaderboardEntryControl.Following = leaderboardUser.currentUserFollows;
                leaderboardEntryControl.followButton.CommandParameter = leaderboardEntryControl.Entry.uuid;
                leaderboardEntryControl.tapUserButton.CommandParameter = leaderboardEntryControl.Entry.uuid;
            }
        }

        /// <summary>
        /// Shows the string as given and does no formatting, unlike the score set through Entry.
        /// </summary>
        static void RankPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardEntry leaderboardEntryControl = bindable as LeaderboardEntry;

            if(leaderboardEntryControl != null) {
                leaderboardEntryControl.rankLabel.Text = (string)newValue;
            }
        }

        static void ProfileImagePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardEntry leaderboardEntryControl = bindable as LeaderboardEntry;

            if(leaderboardEntryControl != null) {
                leaderboardEntryControl.profileImage.Source = (ImageSource)newValue;
            }
        }

        static void NamePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardEntry leaderboardEntryControl = bindable as LeaderboardEntry;

            if(leaderboardEntryControl != null) {
                leaderboardEntryControl.nameLabel.Text = (string)newValue;
            }
        }

        static void ScorePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardEntry leaderboardEntryControl = bindable as LeaderboardEntry;

            if(leaderboardEntryControl != null) {
                leaderboardEntryControl.scoreLabel.Text = (string)newValue;
            }
        }

        /// <summary>
        /// Runs after the new value is stored, so the Following checks in the command callbacks
        /// already see the new state.
        /// </summary>
        static void FollowingPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardEntry leaderboardEntryControl = bindable as LeaderboardEntry;

            if(leaderboardEntryControl != null) {

                // The icon shows the current state: the following icon when true and the follow
                // icon when false.
                leaderboardEntryControl.followImage.ResourceId = ((bool)newValue) ? 
                    "velreza.Images.Endscreen.FollowingIcon.svg" : "velreza.Images.Endscreen.FollowIcon.svg";

                // Trigger change of properties to follow/unfollow
                FollowCommandPropertyChanged(bindable, leaderboardEntryControl.FollowCommand, leaderboardEntryControl.FollowCommand);
                // Each callback receives its own current command as both old and new value, and
                // only the one whose Following condition holds assigns it. If Following turns
                // true, UnfollowCommand takes over the button. If it turns false, FollowCommand
                // does.
                UnfollowCommandPropertyChanged(bindable, leaderboardEntryControl.UnfollowCommand, leaderboardEntryControl.UnfollowCommand);
            }
        }

        /// <summary>
        /// Binds the follow command only while the user is not followed. While following, the
        /// button keeps the unfollow command, and this value waits until FollowingPropertyChanged
        /// re-runs this callback.
        /// </summary>
        static void FollowCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardEntry leaderboardEntryControl = bindable as LeaderboardEntry;

            if(leaderboardEntryControl != null && !leaderboardEntryControl.Following) {
                leaderboardEntryControl.followButton.Command = (ICommand)newValue;
                // The parameter is the entry's uuid, so the command knows which user to follow.
                leaderboardEntryControl.followButton.CommandParameter = leaderboardEntryControl.Entry.uuid;
            }
        }


        /// <summary>
        /// Mirror of FollowCommandPropertyChanged: it binds only while Following is true, so the
        /// two commands never both claim the button.
        /// </summary>
        static void UnfollowCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardEntry leaderboardEntryControl = bindable as LeaderboardEntry;

            if(leaderboardEntryControl != null && leaderboardEntryControl.Following) {
                leaderboardEntryControl.followButton.Command = (ICommand)newValue;
                leaderboardEntryControl.followButton.CommandParameter = leaderboardEntryControl.Entry.uuid;
            }
        }

        /// <summary>
        /// Sets the tap target's command with the entry's uuid as its parameter, regardless of the
        /// follow state.
        /// </summary>
        static void TapUserCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardEntry leaderboardEntryControl = bindable as LeaderboardEntry;

            if(leaderboardEntryControl != null) {
                leaderboardEntryControl.tapUserButton.Command = (ICommand)newValue;
                leaderboardEntryControl.tapUserButton.CommandParameter = leaderboardEntryControl.Entry.uuid;
            }
        }

        /// <summary>
        /// Toggling Following runs FollowingPropertyChanged, which swaps the icon and installs the
        /// opposite command for the next click. The TwoWay binding pushes the new state back to the
        /// source.
        /// </summary>
        void FollowButtonClicked(object sender, EventArgs e)
        {
            Following = !Following;
            followImage.ResourceId = Following ? "velreza.Images.Endscreen.FollowingIcon.svg" : "velreza.Images.Endscreen.FollowIcon.svg";
        }

        public string CurrentUsername
        {
            get => (string)GetValue(CurrentUsernameProperty);
            set => SetValue(CurrentUsernameProperty, value);
        }
        
        public static BindableProperty CurrentUsernameProperty = BindableProperty.Create("CurrentUsername",
            typeof(string), typeof(LeaderboardEntry), default, BindingMode.TwoWay, propertyChanged: CurrentUsernamePropertyChanged);

        /// <summary>
        /// Compares the new username with the entry's display name using exact, case-sensitive
        /// string equality.
        /// </summary>
        static void CurrentUsernamePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardEntry leaderboardEntryControl = bindable as LeaderboardEntry;

            string currentUsername = (string)newValue;
            // On a match, the follow icon and button are hidden, so the current user's own row
            // shows no follow control. Nothing in this file makes them visible again if the name
            // later differs.
            if(leaderboardEntryControl != null && currentUsername == leaderboardEntryControl.Entry.profileDisplayName) {
                leaderboardEntryControl.followImage.IsVisible = false;
                leaderboardEntryControl.followButton.IsVisible = false;
            }
        }
    }
}
