/*
 * Shows one user row in a list (avatar, display name, a follow toggle and a tap area for the
 * user's public profile) and keeps its child views in step with its bindable properties. Each
 * property-changed callback copies its value into the named XAML children. The private isFollowing
 * flag decides which of FollowCommand or UnfollowCommand the follow button carries. Because each
 * command callback only applies when its state matches, User and the commands can be bound in any
 * order. A click flips the flag locally, swaps the icon and rebinds the button. The follow
 * controls are hidden when User's display name equals CurrentUsername.
 */
using System;
using velreza.Infrastructure;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using velreza.Services;
using velreza.Controls;


namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FollowerListElement : Grid
    {
        /// <summary>
        /// Setting User fills the avatar, name and both button parameters, and picks the follow
        /// icon and command from the values the SVG and command properties hold at that moment.
        /// </summary>
        public static BindableProperty UserProperty = BindableProperty.Create("User", typeof(UserListItem), typeof(FollowerListElement), null, propertyChanged: UserPropertyChanged);
        /// <summary>
        /// The command is only pushed onto followButton when the row is not following;
        /// UnfollowCommand below applies only when it is.
        /// </summary>
        public static BindableProperty FollowCommandProperty = BindableProperty.Create("FollowCommand", typeof(ICommand), typeof(FollowerListElement), null, propertyChanged: FollowCommandPropertyChanged);
        public static BindableProperty UnfollowCommandProperty = BindableProperty.Create("UnfollowCommand", typeof(ICommand), typeof(FollowerListElement), null, propertyChanged: UnfollowCommandPropertyChanged);
        public static BindableProperty PublicProfileCommandProperty = BindableProperty.Create("PublicProfileCommand", typeof(ICommand), typeof(FollowerListElement), null, propertyChanged: PublicProfileCommandPropertyChanged);
        /// <summary>
        /// These resource ids are assigned to followImage.ResourceId; callers can override them
        /// before User is set.
        /// </summary>
        public static BindableProperty FollowingSVGIdProperty = BindableProperty.Create("FollowingSVGId", typeof(string), typeof(FollowerListElement), defaultValue: "velreza.Images.Endscreen.FollowingIcon.svg");
        public static BindableProperty FollowSVGIdProperty = BindableProperty.Create("FollowSVGId", typeof(string), typeof(FollowerListElement), defaultValue: "velreza.Images.Endscreen.FollowIcon.svg");


        public UserListItem User
        {
            get
            {
                return (UserListItem)GetValue(UserProperty);
            }
            set
            {
                SetValue(UserProperty, value);
            }
        }

        public ICommand FollowCommand
        {
            get
            {
                return (ICommand)GetValue(FollowCommandProperty);
            }
            set
            {
                SetValue(FollowCommandProperty, value);
            }
        }

        public ICommand UnfollowCommand
        {
            get
            {
                return (ICommand)GetValue(UnfollowCommandProperty);
            }
            set
            {
                SetValue(UnfollowCommandProperty, value);
            }
        }

        public ICommand PublicProfileCommand
        {
            get
            {
                return (ICommand)GetValue(PublicProfileCommandProperty);
            }
            set
            {
                SetValue(PublicProfileCommandProperty, value);
            }
        }

        public string FollowingSVGId
        {
            get
            {
                return (string)GetValue(FollowingSVGIdProperty);
            }
            set
            {
                SetValue(FollowingSVGIdProperty, value);
            }
        }

        public string FollowSVGId
        {
            get
            {
                return (string)GetValue(FollowSVGIdProperty);
            }
            set
            {
                SetValue(FollowSVGIdProperty, value);
            }
        }

        

        /// <summary>
        /// Starts false and is seeded from User.isFollowing, then flipped on every follow-button
        /// click without waiting for a command result.
        /// </summary>
        private bool isFollowing = false;
        public FollowerListElement()
        {
            InitializeComponent();

            // On tablets each listed column width is multiplied by 1.5 and keeps its unit type;
            // for example, an absolute 40 becomes 60. column3 is left as it is.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                column0.Width = new GridLength(1.5 * column0.Width.Value, column0.Width.GridUnitType);
                column1.Width = new GridLength(1.5 * column1.Width.Value, column1.Width.GridUnitType);
                column2.Width = new GridLength(1.5 * column2.Width.Value, column2.Width.GridUnitType);
                column4.Width = new GridLength(1.5 * column4.Width.Value, column4.Width.GridUnitType);
                column5.Width = new GridLength(1.5 * column5.Width.Value, column5.Width.GridUnitType);
                column6.Width = new GridLength(1.5 * column6.Width.Value, column6.Width.GridUnitType);

                displayName.FontSize *= 1.5;
                followImage.HeightRequest *= 1.5;
            }
        }

        private static void UserPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var follower = bindable as FollowerListElement;

            // A null User leaves whatever the row showed before in place.
            if (follower != null && newValue != null)
            {
                UserListItem newButton = (UserListItem)newValue;

                follower.image.Source = newButton.imageUrl;
                follower.displayName.Text = newButton.displayName;
                // Both buttons pass the user's uuid, so every follow, unfollow and profile command
                // receives the uuid rather than the item.
                follower.followButton.CommandParameter = newButton.uuid;
                follower.tapUserButton.CommandParameter = newButton.uuid;
                follower.followImage.ResourceId = newButton.isFollowing ? follower.FollowingSVGId : follower.FollowSVGId;
                follower.followButton.Command = newButton.isFollowing ? follower.UnfollowCommand : follower.FollowCommand;
                follower.isFollowing = newButton.isFollowing;
                // Reruns the self check against the new User; the callback reads only newValue, so
                // the same string is passed for old and new.
                CurrentUsernamePropertyChanged(follower, follower.CurrentUsername, follower.CurrentUsername);
            }
    }

        private static void FollowCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var follower = bindable as FollowerListElement;

            // While following, a new FollowCommand is stored in the property but not put on the
            // button until a click flips the state.
            if (follower != null && !follower.isFollowing)
            {
                follower.followButton.Command = (ICommand)newValue;
            }
        }

        private static void UnfollowCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var follower = bindable as FollowerListElement;

            if (follower != null && follower.isFollowing)
            {
                follower.followButton.Command = (ICommand)newValue;
            }
        }

        private static void PublicProfileCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var follower = bindable as FollowerListElement;

            if (follower != null)
            {
                // The profile command does not depend on follow state, so it is always applied.
                follower.tapUserButton.Command = (ICommand)newValue;
            }
        }


        /// <summary>
        /// Name compared against User.displayName to hide the follow controls on the signed-in
        /// user's own row.
        /// </summary>
        public static BindableProperty CurrentUsernameProperty = BindableProperty.Create("CurrentUsername", typeof(string), typeof(FollowerListElement), null, propertyChanged: CurrentUsernamePropertyChanged);

        public string CurrentUsername
        {
            get
            {
                return (string)GetValue(CurrentUsernameProperty);
            }
            set
            {
                SetValue(CurrentUsernameProperty, value);
            }
        }

        private void FollowButtonClicked(object sender, EventArgs e)
        {
            // Toggles before anything confirms the change. For example, false becomes true, the
            // icon becomes FollowingSVGId, and the button now carries UnfollowCommand.
            isFollowing = !isFollowing;
            followImage.ResourceId = isFollowing ? FollowingSVGId : FollowSVGId;
            // Runs both command callbacks; the isFollowing guards mean exactly one of them rebinds
            // followButton.
            FollowCommandPropertyChanged(this, FollowCommand, FollowCommand);
            UnfollowCommandPropertyChanged(this, UnfollowCommand, UnfollowCommand);
        }

        private static void CurrentUsernamePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var follower = bindable as FollowerListElement;
            var currentUser = (string)newValue;

            // This hides the control for the current user and shows it for anyone else. It runs
            // when CurrentUsername or User changes, and it matches against displayName.
            if (follower != null && follower.User != null)
            {
                // If currentUser is null and the display name is not null, isSelf is false and
                // both controls stay visible.
                bool isSelf = currentUser == follower.User.displayName;
                follower.followImage.IsVisible = !isSelf;
                follower.followButton.IsVisible = !isSelf;
            }
        }
    }
}
