/*
 * Runs a profile screen with a followers tab, a following tab and a user search. The constructor
 * wires the reactive commands, starts loading both lists from the user service without awaiting
 * them, and feeds the search text through a one-second throttle into the search command. Follow
 * and unfollow keep the server's latest reply in updateFollowers and refresh only the tab labels.
 * That reply is turned into rebuilt lists later, when a tab is pressed or the search bar is
 * cleared, and is then dropped. The static startTab carries the last chosen tab into the next
 * instance.
 */
using velreza.Analytics;
using velreza.Infrastructure;
using Galnovik.Services.User;
using Galnovik.Services.User.ServerResponses;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace velreza.ViewModels
{
    public class FollowersViewModel : BottomBarViewModelBase
    {
        readonly IUserService userService;

        /// <summary>
        /// Static, so it is shared by every instance: the tab handlers write it and the constructor
        /// reads it to pick the opening tab.
        /// </summary>
        public static int startTab = 0;
        /// <summary>
        /// Static flag that is reset to false whenever this view model is navigated away from.
        /// </summary>
        public static bool startSearched = false;

        /// <summary>
        /// Backing field for Subtitle. Follow and unfollow compare it with "SEARCH FIGHTERS" to
        /// pick the analytics source, so that literal must match the one set in SearchBarFocused.
        /// </summary>
        private string subtitle = "FIGHTERS";
        public override bool HasBackButton => true;
        public override string Title => "PROFILE";
        public override int NavbarTab => 4;
        public override string Subtitle => subtitle;

        public string UserDisplayName => userService.Account.CurrentUser.DisplayName;

        private List<string> tabText;
        public List<string> TabText { get => tabText; set => this.RaiseAndSetIfChanged(ref tabText, value); }

        private List<ICommand> tabCommands;
        public List<ICommand> TabCommands { get => tabCommands; set => this.RaiseAndSetIfChanged(ref tabCommands, value); }

        private ObservableCollection<UserListItem> followers = new ObservableCollection<UserListItem>();
        public ObservableCollection<UserListItem> Followers { get => followers; set => this.RaiseAndSetIfChanged(ref followers, value); }

        private ObservableCollection<UserListItem> following = new ObservableCollection<UserListItem>();
        public ObservableCollection<UserListItem> Following { get => following; set => this.RaiseAndSetIfChanged(ref following, value); }

        private List<UserListItem> searchedUsers = new List<UserListItem>();
        public List<UserListItem> SearchedUsers { get => searchedUsers; set => this.RaiseAndSetIfChanged(ref searchedUsers, value); }

        private string searchBarText;
        /// <summary>
        /// The value is trimmed before it is stored, so "  ann " becomes "ann" and whitespace-only
        /// input becomes empty. The value must not be null, because Trim is called on it.
        /// </summary>
        public string SearchBarText { get => searchBarText; set => this.RaiseAndSetIfChanged(ref searchBarText, value.Trim()); }

        private bool showSearch = false;
        public bool ShowSearch { get => showSearch; set => this.RaiseAndSetIfChanged(ref showSearch, value); }

        private bool showHelpMessage = false;
        public bool ShowHelpMessage { get => showHelpMessage; set => this.RaiseAndSetIfChanged(ref showHelpMessage, value); }

        private string helpMessage;
        public string HelpMessage { get => helpMessage; set => this.RaiseAndSetIfChanged(ref helpMessage, value); }

        /// <summary>
        /// 0 means the followers tab and 1 the following tab. ShowList1 and ShowList2 mirror this
        /// value.
        /// </summary>
        private int showTab;
        public int ShowTab { get => showTab; set => this.RaiseAndSetIfChanged(ref showTab, value); }

        private bool showList1 = true;
        public bool ShowList1 { get => showList1; set => this.RaiseAndSetIfChanged(ref showList1, value); }

        private bool showList2;
        public bool ShowList2 { get => showList2; set => this.RaiseAndSetIfChanged(ref showList2, value); }

        /// <summary>
        /// Latest reply from a follow or unfollow call, or null when no change is waiting. When
        /// set, its counts take precedence over the list counts for the "before" numbers sent to
        /// analytics.
        /// </summary>
        FollowResponse updateFollowers = null;

        public ReactiveCommand<string, Unit> FollowCommand { get; set; }

        public ReactiveCommand<string, Unit> UnfollowCommand { get; set; }

        public ReactiveCommand<Unit, Unit> FollowerTabCommand { get; set; }

        public ReactiveCommand<Unit, Unit> FollowingTabCommand { get; set; }

        public ReactiveCommand<string, List<SearchedUser>> SearchCommand { get; set; }

        public ReactiveCommand<FocusEventArgs, Unit> SearchBarFocusedCommand { get; set; }

        public ReactiveCommand<FocusEventArgs, Unit> SearchBarUnfocusedCommand { get; set; }

        public ReactiveCommand<Unit, Unit> SearchBarClearedCommand { get; set; }

        public ReactiveCommand<string, Unit> PublicProfileCommand { get; set; }

        public FollowersViewModel(INavigationService navigationService, IUserService userService)
            : base(navigationService, userService)
        {
            this.userService = userService;

            FollowCommand = ReactiveCommand.CreateFromTask<string>(FollowUser);
            UnfollowCommand = ReactiveCommand.CreateFromTask<string>(UnfollowUser);
            SearchBarFocusedCommand = ReactiveCommand.Create<FocusEventArgs>(SearchBarFocused);
            SearchBarUnfocusedCommand = ReactiveCommand.Create<FocusEventArgs>(SearchBarUnfocused);
            SearchBarClearedCommand = ReactiveCommand.Create(SearchBarCleared);
            FollowerTabCommand = ReactiveCommand.Create(FollowerTab);
            FollowingTabCommand = ReactiveCommand.Create(FollowingTab);
            PublicProfileCommand = ReactiveCommand.CreateFromTask<string>(GoToPublicProfile);


            TabCommands = new List<ICommand> { FollowerTabCommand, FollowingTabCommand };
            TabText = new List<string> { "FOLLOWERS", "FOLLOWING" };

            HelpMessage = "Use the search bar above to find and\nconnect with fighters by searching\nfor usernames.";

            // The search command is enabled only while the text is non-blank, so the throttled
            // pipeline below cannot start a search for empty input.
            var canSearch = this.WhenAny(x => x.SearchBarText, x => !string.IsNullOrWhiteSpace(x.Value));
            // The command parameter is ignored. The search reads the searchBarText field when it
            // runs, which after the throttle holds the latest text.
            SearchCommand = ReactiveCommand.CreateFromTask<string, List<SearchedUser>>(_ => userService.Account.SearchUsers(searchBarText), canSearch);

            SearchCommand.Subscribe(results =>
            {
                // No results shows the help message. The pipeline has already switched its text to
                // the no-match wording for any non-blank query.
                ShowHelpMessage = results.Count == 0;
                SearchedUsers = results.Select(result => new UserListItem
                {
                    displayName = result.displayName,
                    imageUrl = result.imageUrl,
                    uuid = result.uuid,
                    isFollowing = result.currentUserFollows
                }).ToList();
            });

            // Logs search failures. Without a subscriber here, ReactiveUI sends command exceptions
            // to its default exception handler.
            SearchCommand.ThrownExceptions.Subscribe(ex =>
            {
                Log.Error($"User search exception: {ex.Message}");
            });

            // Do runs on every keystroke, before the throttle. Blank text shows the intro help,
            // while non-blank text hides the help and loads the no-match message in advance. For
            // example, typing "ab" hides the help at once, the search runs one second after the
            // last keystroke, and zero results then reveal "We're sorry…".
            this.WhenAnyValue(x => x.SearchBarText)
                .Do(x =>
                {
                    ShowHelpMessage = string.IsNullOrWhiteSpace(x);
                    HelpMessage = string.IsNullOrWhiteSpace(x) ? "Use the search bar above to find and\nconnect with fighters by searching\nfor usernames." : "We're sorry, we can't find any\nfighters that match your search.";
                })
                .Throttle(TimeSpan.FromSeconds(1), RxApp.MainThreadScheduler)
                .InvokeCommand(SearchCommand);

            // Not awaited, so the tab setup below runs before the lists arrive. Only a faulted
            // task reaches the logging continuation.
            BuildLists(userService.Account.GetUserFollowingFollowedBy()).ContinueWith(t => Log.Error($"Follower list exception: {t.Exception?.GetBaseException().Message}"), TaskContinuationOptions.OnlyOnFaulted);
            ShowTab = startTab;
            ShowList1 = ShowTab == 0;
            ShowList2 = ShowTab == 1;
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            startSearched = false;
            base.OnNavigatedFrom(parameters);
        }

        /// <summary>
        /// Hides the search, records counts before and after for analytics, and updates the labels.
        /// It does not touch the lists.
        /// </summary>
        private async Task FollowUser(string uuid)
        {
            ShowSearch = false;
            // Prefers counts from the previous server reply, because the lists may not yet reflect
            // earlier follows.
            var followerCount = updateFollowers?.FollowedBy?.Count ?? Followers.Count;
            var followingCount = updateFollowers?.Following?.Count ?? Following.Count;
            updateFollowers = await userService.Account.FollowUser(uuid);
            // The source is "Search" while in search mode, otherwise the current tab. An "after"
            // count is -1 when the reply lacks that list.
            AnalyticsClient.FollowedUser(true, "Followers", (subtitle == "SEARCH FIGHTERS") ? "Search" : (ShowTab == 0) ? "Followers" : "Following", uuid, followerCount, followingCount, updateFollowers?.FollowedBy?.Count ?? -1, updateFollowers?.Following?.Count ?? -1);
            
            // A lifted comparison with null is false, so the labels change only when the reply has
            // both lists. With n0 formatting, 1234 shows as "FOLLOWERS (1,234)" in an English
            // culture.
            if (updateFollowers?.FollowedBy?.Count >= 0 && updateFollowers?.Following?.Count >= 0)
            {
                TabText = new List<string> { $"FOLLOWERS ({(updateFollowers.FollowedBy.Count):n0})", $"FOLLOWING ({(updateFollowers.Following.Count):n0})" };
            }
        }

        /// <summary>
        /// Mirrors FollowUser, but calls the unfollow endpoint and passes false as the first
        /// analytics argument.
        /// </summary>
        private async Task UnfollowUser(string uuid)
        {
            ShowSearch = false;
            var followerCount = updateFollowers?.FollowedBy?.Count ?? Followers.Count;
            var followingCount = updateFollowers?.Following?.Count ?? Following.Count;
            updateFollowers = await userService.Account.UnFollowUser(uuid);
            AnalyticsClient.FollowedUser(false, "Followers", (subtitle == "SEARCH FIGHTERS") ? "Search" : (ShowTab == 0) ? "Followers" : "Following", uuid, followerCount, followingCount, updateFollowers?.FollowedBy?.Count ?? -1, updateFollowers?.Following?.Count ?? -1);
            if (updateFollowers?.FollowedBy?.Count >= 0 && updateFollowers?.Following?.Count >= 0)
            {
                TabText = new List<string> { $"FOLLOWERS ({(updateFollowers.FollowedBy.Count):n0})", $"FOLLOWING ({(updateFollowers.Following.Count):n0})" };
            }
        }

        /// <summary>
        /// Awaits the fetch and hands the reply to the synchronous overload. Exceptions surface
        /// through the returned task.
        /// </summary>
        private async Task BuildLists(Task<FollowResponse> followResponse)
        {
            BuildLists(await followResponse);
        }

        private void BuildLists(FollowResponse followResponse)
        {
            // A null reply, or a missing list in it, leaves the current lists and labels as they
            // are.
            if (followResponse?.Following == null || followResponse.FollowedBy == null) { return; }
            // The lists are cleared and refilled in place, so the UI stays bound to the same
            // collection instances.
            Following.Clear();
            Followers.Clear();

            // Everyone in Following is followed by the current user, so isFollowing is always true
            // here.
            foreach (var followee in followResponse.Following)
            {
                Following.Add(new UserListItem()
                {
                    uuid = followee.uuid,
                    displayName = followee.displayName,
                    imageUrl = followee.imageUrl,
                    isFollowing = true
                });
            }

            // For followers, the follow-back state comes from alsoFollows.
            foreach (var followee in followResponse.FollowedBy)
            {
                Followers.Add(new UserListItem()
                {
                    uuid = followee.uuid,
                    displayName = followee.displayName,
                    imageUrl = followee.imageUrl,
                    isFollowing = followee.alsoFollows
                });
            }

            // The labels here use the rebuilt list counts rather than the counts from a follow
            // reply.
            TabText = new List<string> { $"FOLLOWERS ({Followers.Count:n0})", $"FOLLOWING ({Following.Count:n0})" };
        }

        /// <summary>
        /// Applies a waiting follow reply to the lists once, then clears it so the next tab press
        /// does not rebuild again.
        /// </summary>
        void FollowerTab()
        {
            if (updateFollowers != null)
            {
                BuildLists(updateFollowers);
                updateFollowers = null;
            }
            
            startTab = 0;

            ShowTab = 0;
            ShowList1 = true;
            ShowList2 = false;
            AnalyticsClient.CheckedFollowerToggleTab("Followers", "Followers", Followers.Count, Following.Count);
        }

        /// <summary>
        /// Same as FollowerTab but selects tab 1. The analytics call names "Following" as the
        /// chosen tab.
        /// </summary>
        void FollowingTab()
        {
            if (updateFollowers != null)
            {
                BuildLists(updateFollowers);
                updateFollowers = null;
            }
            startTab = 1;

            ShowTab = 1;
            ShowList1 = false;
            ShowList2 = true;
            AnalyticsClient.CheckedFollowerToggleTab("Following", "Followers", Followers.Count, Following.Count);
        }

        void SearchBarFocused(FocusEventArgs args)
        {
            // Subtitle is a read-only override over this field, so the change has to be raised by
            // name.
            subtitle = "SEARCH FIGHTERS";
            this.RaisePropertyChanged("Subtitle");
        }

        void SearchBarUnfocused(FocusEventArgs args)
        {
            // The subtitle reverts only when the box is empty. Leaving the box with a query still
            // in it keeps search mode, and follows still report "Search".
            if (string.IsNullOrWhiteSpace(SearchBarText))
            {
                subtitle = "FIGHTERS";
                this.RaisePropertyChanged("Subtitle");
            }
        }

        /// <summary>
        /// Clearing always leaves search mode and applies any waiting follow reply to the lists.
        /// </summary>
        void SearchBarCleared()
        {
            subtitle = "FIGHTERS";
            this.RaisePropertyChanged("Subtitle");
            if (updateFollowers != null)
            {
                BuildLists(updateFollowers);
                updateFollowers = null;
            }
        }

        async Task GoToPublicProfile(string uuid)
        {
            // Tapping the current user's own entry does nothing.
            if (uuid == userService.Account.CurrentUser.Uuid) { return; }

            // The target id is handed over through a static property on the profile view model
            // before navigating.
            PublicProfileViewModel.UUID = uuid;
            await NavigateAsync("PublicProfile", null, false, 5000, false, false, false);
        }
    }
}
