/*
 * Displays a leaderboard in a Xamarin.Forms control with two tabs, one for all users and one for
 * followed users, and reloads its data through an async function supplied by the caller. Bindable
 * properties carry in services, callbacks and flags, and their change handlers push values and
 * commands into the child controls leaderboardStack, tabToggle and inDepthButton. The tab commands
 * and the follow, unfollow and tap commands are created only when UserService changes, so tapping
 * does nothing until it is set. Assigning UpdateLeaderboardsTask loads data and selects the All
 * tab, while changing ForceUpdate reloads without switching tabs.
 */
using velreza.Analytics;
using velreza.Infrastructure;
using velreza.ViewModels;
using Galnovik.Services.Content;
using Galnovik.Services.User;
using Galnovik.Services.User.ServerResponses;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LeaderboardTabToggle : StackLayout
    {
        /// <summary>
        /// Its change handler wires the child commands and reads the current user's display name
        /// from the new service.
        /// </summary>
        public static BindableProperty UserServiceProperty =
        BindableProperty.Create(nameof(UserService), typeof(IUserService), typeof(LeaderboardTabToggle), default(IUserService), propertyChanged: UserServicePropertyChanged, defaultBindingMode: BindingMode.OneWay);

        public static BindableProperty ContentServiceProperty =
        BindableProperty.Create(nameof(ContentService), typeof(IContentService), typeof(LeaderboardTabToggle), default(IContentService), defaultBindingMode: BindingMode.OneWay);

        public static BindableProperty ViewModelProperty =
        BindableProperty.Create(nameof(ViewModel), typeof(GalnovikViewModelBase), typeof(LeaderboardTabToggle), default(GalnovikViewModelBase), defaultBindingMode: BindingMode.OneWay);

        public static BindableProperty ScreenNameProperty =
        BindableProperty.Create(nameof(ScreenName), typeof(string), typeof(LeaderboardTabToggle), default(string), defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// Holds the selected tab index: 0 means All and 1 means Following, as the Show methods set
        /// it. The binding is TwoWay so the source sees tab changes made inside the control.
        /// </summary>
        public static BindableProperty ShowTabProperty =
        BindableProperty.Create(nameof(ShowTab), typeof(int), typeof(LeaderboardTabToggle), null, propertyChanged: ShowTabPropertyChanged, defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Supplies the loader for fresh leaderboard data. Setting it to a non-null value loads
        /// data at once and shows the All tab.
        /// </summary>
        public static BindableProperty UpdateLeaderboardsTaskProperty =
        BindableProperty.Create(nameof(UpdateLeaderboardsTask), typeof(Func<Task<AllFollowingLeaderboardGroup>>), typeof(LeaderboardTabToggle), default(Func<Task<AllFollowingLeaderboardGroup>>), propertyChanged: UpdateLeaderboardsTaskPropertyChanged, defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// The handler turns this into IsVisible. Every reload also sets IsVisible to the inverse
        /// of Hide.
        /// </summary>
        public static BindableProperty HideProperty =
        BindableProperty.Create(nameof(Hide), typeof(bool), typeof(LeaderboardTabToggle), true, defaultBindingMode: BindingMode.TwoWay, propertyChanged: HidePropertyChanged);

        /// <summary>
        /// The value itself is never read. Assigning a different value triggers a reload that keeps
        /// the current tab.
        /// </summary>
        public static BindableProperty ForceUpdateProperty =
        BindableProperty.Create(nameof(ForceUpdate), typeof(object), typeof(LeaderboardTabToggle), default(object), propertyChanged: ForceUpdatePropertyChanged, defaultBindingMode: BindingMode.OneWay);
        /// <summary>
        /// This field is static, so every instance shares it. FollowUser and UnfollowUser set it to
        /// true.
        /// </summary>
        public static bool updateLeaderboard = false;

        /// <summary>
        /// The in-depth button appears only when this is true and the loaded group has at least one
        /// user in its All count.
        /// </summary>
        public static BindableProperty HasInDepthLeaderboardProperty =
        BindableProperty.Create(nameof(HasInDepthLeaderboard), typeof(bool), typeof(LeaderboardTabToggle), false, propertyChanged: HasInDepthLeaderboardPropertyChanged, defaultBindingMode: BindingMode.OneWay);

        public static BindableProperty InDepthLeaderboardCommandProperty =
        BindableProperty.Create(nameof(InDepthLeaderboardCommand), typeof(ICommand), typeof(LeaderboardTabToggle), default(ICommand), propertyChanged: InDepthLeaderboardCommandPropertyChanged, defaultBindingMode: BindingMode.OneWay);

        private List<LeaderboardUser> displayLeaderboard;
        /// <summary>
        /// Starts as an empty group, so the setter's oldLeaderboard is never null on the first
        /// load.
        /// </summary>
        private AllFollowingLeaderboardGroup leaderboardGroup = new AllFollowingLeaderboardGroup();

        private AllFollowingLeaderboardGroup LeaderboardGroup
        {
            get
            {
                return leaderboardGroup;
            }
            set
            {
                AllFollowingLeaderboardGroup oldLeaderboard = leaderboardGroup;
                leaderboardGroup = value;
                // Reference equality on the lists tells which tab is showing. For example, if the
                // old FollowOnlyLeaderboard is shown, the new FollowOnlyLeaderboard replaces it.
                // If neither list matches, the display is left unchanged.
                if (DisplayLeaderboard == oldLeaderboard.AllLeaderboard)
                {
                    DisplayLeaderboard = value.AllLeaderboard;
                }
                else if (DisplayLeaderboard == oldLeaderboard.FollowOnlyLeaderboard)
                {
                    DisplayLeaderboard = value.FollowOnlyLeaderboard;
                }
                // AllCount may have changed with the new group, so the visibility of the in-depth
                // button and its spacer is worked out again.
                inDepthButton.IsVisible = ShowFullButton(HasInDepthLeaderboard);
                inDepthSpacing.IsVisible = ShowFullButton(HasInDepthLeaderboard);
            }
        }

        private List<LeaderboardUser> DisplayLeaderboard
        {
            get
            {
                return displayLeaderboard;
            }
            set
            {
                displayLeaderboard = value;
                // Every change of list also rebuilds both tab labels from the current group's
                // counts. The "n0" format adds digit grouping and no decimals, so an AllCount of
                // 1234 shows as "ALL (1,234)" under an English culture.
                leaderboardStack.Leaderboard = value;
                tabToggle.ButtonText = new List<string>()
                        {
                            $"ALL ({LeaderboardGroup.AllCount:n0})", $"FOLLOWING ({LeaderboardGroup.FollowCount:n0})"
                        };
            }
        }

        public IUserService UserService
        {
            get { return (IUserService)GetValue(UserServiceProperty); }
            set { SetValue(UserServiceProperty, value); }
        }

        private static void UserServicePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardTabToggle tabToggle = (LeaderboardTabToggle)bindable;
            if (tabToggle != null)
            {
                // Precondition: the new value must be an IUserService with a current user, because
                // it is cast and dereferenced without a check.
                tabToggle.leaderboardStack.CurrentUsername = ((IUserService)newValue).Account.CurrentUser.DisplayName;
                tabToggle.leaderboardStack.HighlightedUser = ((IUserService)newValue).Account.CurrentUser.DisplayName;
                tabToggle.leaderboardStack.FollowCommand = ReactiveCommand.CreateFromTask<string>(tabToggle.FollowUser);
                tabToggle.leaderboardStack.UnfollowCommand = ReactiveCommand.CreateFromTask<string>(tabToggle.UnfollowUser);
                tabToggle.leaderboardStack.TapUserCommand = ReactiveCommand.CreateFromTask<string>(tabToggle.GoToPublicProfile);
                // Order matters here. The first command is tab index 0 (All) and the second is
                // index 1 (Following), which matches the ShowTab values the methods set.
                tabToggle.tabToggle.ButtonCommands = new List<ICommand>()
                {
                    ReactiveCommand.CreateFromTask(tabToggle.ShowAllLeaderboard),
                    ReactiveCommand.CreateFromTask(tabToggle.ShowFollowingLeaderboard)
                };
            }
        }

        public IContentService ContentService {
            get { return (IContentService)GetValue(ContentServiceProperty); }
            set { SetValue(ContentServiceProperty, value); }
        }

        public GalnovikViewModelBase ViewModel
        {
            get { return (GalnovikViewModelBase)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        public string ScreenName
        {
            get { return (string)GetValue(ScreenNameProperty); }
            set { SetValue(ScreenNameProperty, value); }
        }

        public int ShowTab
        {
            get { return (int)GetValue(ShowTabProperty); }
            set { SetValue(ShowTabProperty, value); }
        }

        private static void ShowTabPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardTabToggle tabToggle = (LeaderboardTabToggle)bindable;
            if (tabToggle != null)
            {
                // Mirrors the selected index into the child toggle so its highlighted tab follows
                // the bound value.
                tabToggle.tabToggle.ShowTab = (int)newValue;
            }
        }

        public Func<Task<AllFollowingLeaderboardGroup>> UpdateLeaderboardsTask {
            get { return (Func<Task<AllFollowingLeaderboardGroup>>)GetValue(UpdateLeaderboardsTaskProperty); }
            set { SetValue(UpdateLeaderboardsTaskProperty, value); }
        }

        private static async void UpdateLeaderboardsTaskPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardTabToggle tabToggle = (LeaderboardTabToggle)bindable;
            if (tabToggle != null && newValue != null)
            {
                // Loads fresh data and switches to the All tab. Because the handler is async void,
                // callers do not wait for this to finish.
                await tabToggle.ShowAllLeaderboard();
            }
        }

        public bool Hide
        {
            get { return (bool)GetValue(HideProperty); }
            set { SetValue(HideProperty, value); }
        }

        private static void HidePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardTabToggle tabToggle = (LeaderboardTabToggle)bindable;
            if (tabToggle != null)
            {
                tabToggle.IsVisible = !(bool)newValue;
            }
        }

        public object ForceUpdate
        {
            get { return GetValue(ForceUpdateProperty); }
            set { SetValue(ForceUpdateProperty, value); }
        }

        private static async void ForceUpdatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardTabToggle tabToggle = (LeaderboardTabToggle)bindable;
            if (tabToggle != null && tabToggle.UpdateLeaderboardsTask != null)
            {
                // Awaits the loader. If it returns null, the current group is assigned back to
                // itself, and the setter then leaves the shown list as it is.
                tabToggle.LeaderboardGroup = await tabToggle.UpdateLeaderboardsTask?.Invoke() ?? tabToggle.LeaderboardGroup;
                tabToggle.IsVisible = !tabToggle.Hide;
                // The explainer appears when the loaded group's Show flag is false.
                tabToggle.noFightersExplainer.IsVisible = !tabToggle.LeaderboardGroup.Show;
            }
        }

        public bool HasInDepthLeaderboard
        {
            get { return (bool)GetValue(HasInDepthLeaderboardProperty); }
            set { SetValue(HasInDepthLeaderboardProperty, value); }
        }

        private static void HasInDepthLeaderboardPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardTabToggle leaderboardTabToggle = (LeaderboardTabToggle)bindable;
            if (leaderboardTabToggle != null)
            {
                // Both elements use the same rule, so the spacer never shows without the button.
                leaderboardTabToggle.inDepthButton.IsVisible = leaderboardTabToggle.ShowFullButton((bool)newValue);
                leaderboardTabToggle.inDepthSpacing.IsVisible = leaderboardTabToggle.ShowFullButton((bool)newValue);
            }
        }

        public ICommand InDepthLeaderboardCommand
        {
            get { return (ICommand)GetValue(InDepthLeaderboardCommandProperty); }
            set { SetValue(InDepthLeaderboardCommandProperty, value); }
        }

        private static void InDepthLeaderboardCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            LeaderboardTabToggle leaderboardTabToggle = (LeaderboardTabToggle)bindable;
            if (leaderboardTabToggle != null)
            {
                leaderboardTabToggle.inDepthButton.Command = (ICommand)newValue;
            }
        }

        /// <summary>
        /// Returns true only when the feature is enabled and there is data. For example, hasButton
        /// true with AllCount 0 gives false, and hasButton true with AllCount 5 gives true.
        /// </summary>
        private bool ShowFullButton(bool hasButton)
        {
            if (!hasButton)
            {
                return false;
            }
            return LeaderboardGroup.AllCount > 0;
        }

        public LeaderboardTabToggle()
        {
            InitializeComponent();
        }

        private async Task GoToPublicProfile(string uuid)
        {
            // Tapping your own entry is ignored.
            if (uuid == UserService.Account.CurrentUser.Uuid)
            {
                return;
            }
            // The target UUID is handed over through a static property before navigation, so the
            // public profile page can read it when it opens.
            PublicProfileViewModel.UUID = uuid;
            await ViewModel.NavigateAsync("PublicProfile");
        }

        private async Task FollowUser(string uuid)
        {
            updateLeaderboard = true;
            FollowResponse result = await UserService.Account.FollowUser(uuid);
            // The tab name comes from ShowTab. Follower and following counts are reported as -1
            // when the response or its list is null.
            AnalyticsClient.FollowedUser(true, ScreenName, ShowTab == 0 ? "All" : "Following", uuid, null, null, result?.FollowedBy?.Count ?? -1, result?.Following?.Count ?? -1);
        }

        private async Task UnfollowUser(string uuid)
        {
            updateLeaderboard = true;
            FollowResponse result = await UserService.Account.UnFollowUser(uuid);
            AnalyticsClient.FollowedUser(false, ScreenName, ShowTab == 0 ? "All" : "Following", uuid, null, null, result?.FollowedBy?.Count ?? -1, result?.Following?.Count ?? -1);
        }

        /// <summary>
        /// The steps run in this order: reload, log analytics with the fresh counts, set ShowTab
        /// (which updates the child toggle), then show the list. The LeaderboardGroup setter may
        /// first show the previous tab's new list, and the last line then replaces it.
        /// </summary>
        private async Task ShowFollowingLeaderboard()
        {
            if (UpdateLeaderboardsTask != null)
            {
                LeaderboardGroup = await UpdateLeaderboardsTask?.Invoke() ?? LeaderboardGroup;
                IsVisible = !Hide;
                noFightersExplainer.IsVisible = !LeaderboardGroup.Show;
            }

            AnalyticsClient.CheckedLeaderboardToggleTab("Following", ScreenName, LeaderboardGroup.AllCount, LeaderboardGroup.FollowCount);
            ShowTab = 1;
            DisplayLeaderboard = LeaderboardGroup.FollowOnlyLeaderboard;
        }

        /// <summary>
        /// Mirrors ShowFollowingLeaderboard but selects index 0 and the All list. It is also the
        /// method that runs when UpdateLeaderboardsTask is assigned.
        /// </summary>
        private async Task ShowAllLeaderboard()
        {
            if (UpdateLeaderboardsTask != null)
            {
                LeaderboardGroup = await UpdateLeaderboardsTask?.Invoke() ?? LeaderboardGroup;
                IsVisible = !Hide;
                noFightersExplainer.IsVisible = !LeaderboardGroup.Show;
            }

            AnalyticsClient.CheckedLeaderboardToggleTab("All", ScreenName, LeaderboardGroup.AllCount, LeaderboardGroup.FollowCount);
            ShowTab = 0;
            DisplayLeaderboard = LeaderboardGroup.AllLeaderboard;
        }
    }
}
