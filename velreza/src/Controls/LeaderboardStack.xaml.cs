/*
 * Renders a leaderboard as a vertical stack with one LeaderboardEntry row per user, and rebuilds
 * every row whenever the Leaderboard list is replaced. Each new row is seeded with the stack's
 * current row height, highlight match, current username and tap, follow and unfollow commands.
 * Later changes to those settings go through their own change callbacks into the rows already
 * present, so they can be set before or after the list. Changing the list's contents in place
 * raises no callback, so rows change only when a different list is assigned.
 */
using System.Collections.Generic;
using Galnovik.Services.User;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LeaderboardStack : StackLayout
    {
        /// <summary>
        /// On tablets the row height grows by half, so the default 64 becomes 96. This goes through
        /// the RowHeight setter, so its change callback also runs.
        /// </summary>
        public LeaderboardStack()
        {
            InitializeComponent();

            if (Device.Idiom == TargetIdiom.Tablet)
            {
                RowHeight = (int)(RowHeight * 1.5);
            }
        }

        /// <summary>
        /// Bound list of users. Assigning a different list clears all existing rows and rebuilds
        /// them in list order.
        /// </summary>
        public static BindableProperty LeaderboardProperty = BindableProperty.Create("Leaderboard",
            typeof(IList<LeaderboardUser>),
            typeof(LeaderboardStack),
            null,
            BindingMode.OneWay,
            null,
            LeaderboardPropertyChanged);

        public IList<LeaderboardUser> Leaderboard
        {
            get { return (IList<LeaderboardUser>) GetValue(LeaderboardProperty); }
            set { SetValue(LeaderboardProperty, value); }
        }

        /// <summary>
        /// Clears Children first so no row from the previous list remains, then stops on a null
        /// list, which leaves the stack empty. An empty list also yields no rows.
        /// </summary>
        private static void LeaderboardPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardStack provider = (LeaderboardStack) bindable;
            if (provider != null)
            {
                provider.Children.Clear();
                var users = (IList<LeaderboardUser>) newValue;
                if (users == null)
                {
                    return;
                }
                // For three users, rows 0 to 2 are added in order, and only the row at index 2
                // gets true in its constructor, since i equals Count - 1 only there.
                for (int i = 0; i < users.Count; i++)
                {
                    var bbIndicator = new LeaderboardEntry(i == users.Count-1)
                    {
                        Entry = users[i],
                        HeightRequest = provider.RowHeight,
                        Highlighted = !string.IsNullOrEmpty(provider.HighlightedUser) && users[i].profileDisplayName == provider.HighlightedUser,
                        TapUserCommand = provider.TapUserCommand,
                        FollowCommand = provider.FollowCommand,
                        UnfollowCommand = provider.UnfollowCommand,
                        CurrentUsername = provider.CurrentUsername
                    };
                    // Each row takes the command and username values current at build time; later
                    // changes reach it through the callbacks below.
                    provider.Children.Add(bbIndicator);
                }
            }
        }

        /// <summary>
        /// Row height with a default of 64, applied to new rows as they are built and to existing
        /// rows when it changes.
        /// </summary>
        public static BindableProperty RowHeightProperty = BindableProperty.Create("RowHeight",
            typeof(int),
            typeof(LeaderboardStack),
            64,
            BindingMode.OneWay,
            null,
            RowHeightPropertyChanged);
        
        public int RowHeight
        {
            get { return (int) GetValue(RowHeightProperty); }
            set { SetValue(RowHeightProperty, value); }
        }
        
        /// <summary>
        /// Copies the new height onto the HeightRequest of every child, whatever its type, not only
        /// LeaderboardEntry rows.
        /// </summary>
        private static void RowHeightPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardStack provider = (LeaderboardStack) bindable;

            if (provider != null && newValue != oldValue)
            {
                foreach (var child in provider.Children)
                {
                    child.HeightRequest = (int) newValue;
                }
            }
        }
        
        /// <summary>
        /// Display name to highlight. It defaults to the empty string, which matches no row.
        /// </summary>
        public static BindableProperty HighlightedUserProperty = BindableProperty.Create("HighlightedUser",
            typeof(string),
            typeof(LeaderboardStack),
            string.Empty,
            BindingMode.OneWay,
            null,
            HighlightedUserPropertyChanged);

        public string HighlightedUser
        {
            get { return (string) GetValue(HighlightedUserProperty); }
            set { SetValue(HighlightedUserProperty, value); }
        }
        
        /// <summary>
        /// Turns on the highlight for existing rows whose user's display name equals the new value
        /// and turns it off for the others, by the same rule as when the list is rebuilt.
        /// </summary>
        private static void HighlightedUserPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardStack provider = (LeaderboardStack) bindable;

            if (provider != null)
            {
                // Only rows that already exist are updated here. Rows built later read
                // HighlightedUser in LeaderboardPropertyChanged instead.
                foreach (var child in provider.Children)
                {
                    ((LeaderboardEntry) child).Highlighted = !string.IsNullOrEmpty((string) newValue) && ((LeaderboardEntry) child).Entry?.profileDisplayName == (string) newValue;
                }
            }
        }

        public static BindableProperty TapUserCommandProperty = BindableProperty.Create("TapUserCommand",
            typeof(System.Windows.Input.ICommand),
            typeof(LeaderboardEntry),
            null,
            BindingMode.OneWay,
            null,
            TapUserCommandPropertyChanged
        );

        public System.Windows.Input.ICommand TapUserCommand
        {
            get { return (System.Windows.Input.ICommand) GetValue(TapUserCommandProperty); }
            set { SetValue(TapUserCommandProperty, value); }
        }

        /// <summary>
        /// Pushes the new tap command to each existing LeaderboardEntry child and skips any other
        /// kind of child. A null value sets each row's command to null.
        /// </summary>
        private static void TapUserCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardStack parent = (LeaderboardStack) bindable;
            System.Windows.Input.ICommand command = (System.Windows.Input.ICommand) newValue;
            if (parent != null)
            {
                foreach (var child in parent.Children)
                {
                    if (child is LeaderboardEntry entry)
                    {
                        entry.TapUserCommand = command;
                    }
                }
            }
        }

        public static BindableProperty FollowCommandProperty = BindableProperty.Create("FollowCommand",
            typeof(System.Windows.Input.ICommand),
            typeof(LeaderboardStack),
            null,
            BindingMode.OneWay,
            null,
            FollowCommandPropertyChanged
        );

        public System.Windows.Input.ICommand FollowCommand
        {
            get { return (System.Windows.Input.ICommand) GetValue(FollowCommandProperty); }
            set { SetValue(FollowCommandProperty, value); }
        }
        
        public static BindableProperty UnfollowCommandProperty = BindableProperty.Create("UnfollowCommand",
            typeof(System.Windows.Input.ICommand),
            typeof(LeaderboardStack),
            null,
            BindingMode.OneWay,
            null,
            UnfollowCommandPropertyChanged
        );

        public System.Windows.Input.ICommand UnfollowCommand
        {
            get { return (System.Windows.Input.ICommand) GetValue(UnfollowCommandProperty); }
            set { SetValue(UnfollowCommandProperty, value); }
        }

        /// <summary>
        /// Propagates the follow command to existing LeaderboardEntry rows in the same way as the
        /// tap command. Rows built later read FollowCommand at creation.
        /// </summary>
        private static void FollowCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardStack parent = (LeaderboardStack) bindable;
            System.Windows.Input.ICommand command = (System.Windows.Input.ICommand) newValue;
            if (parent != null)
            {
                foreach (var child in parent.Children)
                {
                    if (child is LeaderboardEntry entry)
                    {
                        entry.FollowCommand = command;
                    }
                }
            }
        }
        
        /// <summary>
        /// Propagates the unfollow command to existing LeaderboardEntry rows in the same way as the
        /// tap command. Rows built later read UnfollowCommand at creation.
        /// </summary>
        private static void UnfollowCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardStack parent = (LeaderboardStack) bindable;
            System.Windows.Input.ICommand command = (System.Windows.Input.ICommand) newValue;
            if (parent != null)
            {
                foreach (var child in parent.Children)
                {
                    if (child is LeaderboardEntry entry)
                    {
                        entry.UnfollowCommand = command;
                    }
                }
            }
        }

        /// <summary>
        /// Username handed to every row, both when rows are built and whenever this value changes.
        /// It defaults to null.
        /// </summary>
        public static BindableProperty CurrentUsernameProperty = BindableProperty.Create("CurrentUsername",
            typeof(string),
            typeof(LeaderboardStack),
            null,
            BindingMode.OneWay,
            null,
            CurrentUsernamePropertyChanged
        );

        public string CurrentUsername
        {
            get
            {
                return (string)GetValue(CurrentUsernameProperty);
            }
            set { SetValue(CurrentUsernameProperty, value); }
        }
        
        /// <summary>
        /// Pushes the new username to existing LeaderboardEntry rows. Rows created later receive it
        /// in LeaderboardPropertyChanged.
        /// </summary>
        private static void CurrentUsernamePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardStack parent = (LeaderboardStack) bindable;
            string username = (string) newValue;
            if (parent != null)
            {
                foreach (var child in parent.Children)
                {
                    if (child is LeaderboardEntry entry)
                    {
                        entry.CurrentUsername = username;
                    }
                }
            }
        }
    }
}
