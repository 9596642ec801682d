/*
 * Shows the full leaderboard for one workout at one difficulty, with an All tab and a Following
 * tab. The constructor picks the workout and starts a first load on a worker thread. OnNavigatedTo
 * then waits for that load, applies the passed workout, end screen and tab, and shows a tab; that
 * tab reloads both lists because arrival marks a refresh as pending. Follow and unfollow also mark
 * a refresh as pending, each reload clears the flag, and leaving the page runs any reload still
 * pending. GoBack hands the previous page the chosen tab and whether the refresh flag was ever
 * set.
 */
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using velreza.Analytics;
using velreza.Views;
using Galnovik;
using Galnovik.Services.Content;
using Galnovik.Services.User;
using Galnovik.Services.User.ServerResponses;
using ReactiveUI;
using Xamarin.Forms;
using Galnovik.Services.Gameplay;

namespace velreza.ViewModels
{
    public class InDepthLeaderboardViewModel : Infrastructure.TopBarViewModelBase
    {
        private EndScreenViewModel.LeaderboardMode _leaderboardMode;
        private bool _updateLeaderboard;
        /// <summary>
        /// Becomes true on the first assignment to updateLeaderboard, whatever the value, and never
        /// goes back to false; GoBack reports it under the updateLeaderboard key.
        /// </summary>
        private bool leaderboardUpdated;
        private readonly IUserService userService;
        private readonly IContentService contentService;
        #region Navigation Properties

        /// <summary>
        /// UpdateLeaderboards replaces these lists with new objects rather than filling them, so
        /// DisplayLeaderboard, which holds a reference, must be assigned again after each reload.
        /// </summary>
        private List<LeaderboardUser> allLeaderboard = new List<LeaderboardUser>();
        private List<LeaderboardUser> followOnlyLeaderboard = new List<LeaderboardUser>();
        private Infrastructure.SongSelection _nextContentOnCreated;
        private bool? isFavorite;
        private List<LeaderboardUser> displayLeaderboard;
        /// <summary>
        /// Overwritten in the constructor with the counted text, so this plain text is not what the
        /// view binds to.
        /// </summary>
        private List<string> leaderboardTabText = new List<string> {"ALL", "FOLLOWING"};
        private List<ICommand> leaderboardTabCommands;
        private EndScreenViewModel localEndScreen;
        /// <summary>
        /// Kept so LeaderboardParamCheck can await the constructor's load before applying
        /// navigation parameters.
        /// </summary>
        private Task firstLoad;

        #endregion

        public InDepthLeaderboardViewModel(INavigationService navigationService, IContentService contentService, IUserService userService) : base(navigationService)
        {
            this.userService = userService;
            this.contentService = contentService;
            // Prefers HistorySong whenever it differs from CurrentSong; when the two are equal,
            // CurrentSong is used.
            nextContentOnCreated = Infrastructure.ContentSelection.CurrentSong != Infrastructure.ContentSelection.HistorySong
                ? Infrastructure.ContentSelection.HistorySong
                : Infrastructure.ContentSelection.CurrentSong;

            LeaderboardFollowingCommand = ReactiveCommand.CreateFromTask(ShowFollowingLeaderboard);
            LeaderboardAllCommand = ReactiveCommand.CreateFromTask(ShowAllLeaderboard);
            FollowCommand = ReactiveCommand.CreateFromTask<string>(FollowUser);
            UnfollowCommand = ReactiveCommand.CreateFromTask<string>(UnfollowUser);
            PublicProfileCommand = ReactiveCommand.CreateFromTask<string>(GoToPublicProfile);

            // The service reports the updated item through the callback, which copies its favorite
            // state into IsFavorite.
            FavoriteCommand = ReactiveCommand.CreateFromTask(async () =>
           {
               await Galnovik.Services.Content.ContentExtensions.FavoriteWorkout(contentService, userService, item =>
               {
                   IsFavorite = item.Favorite;
               });
           });

            // Read from CurrentSong rather than from the chosen workout, the same source
            // HasFavoriteButton checks.
            IsFavorite = Infrastructure.ContentSelection.CurrentSong?.Track?.Favorite;

            // Points at the empty starting list; ShowAllLeaderboard assigns the reloaded list
            // later.
            DisplayLeaderboard = allLeaderboard;
            // Index 0 is All and index 1 is Following, the same order as the tab text below.
            LeaderboardTabCommands = new List<ICommand>
            {
                LeaderboardAllCommand,
                LeaderboardFollowingCommand
            };

            // With both lists still empty this reads ALL (0) and FOLLOWING (0) until
            // UpdateLeaderboards rebuilds it.
            LeaderboardTabText = new List<string>
            {
                $"ALL ({allLeaderboard.Count.ToString("n0")})",
                $"FOLLOWING ({followOnlyLeaderboard.Count.ToString("n0")})"
            };

            // Started on a worker thread, so the constructor returns at once; the navigation
            // parameters' load waits for it, so a workout passed in is the one that stays shown.
            firstLoad = Task.Run(async () =>
            {
                await UpdateLeaderboards(true);
            });
        }

        /// <summary>
        /// Ignores the parameters passed in and sends back leaderboardUpdated and the current mode,
        /// so the previous page can choose whether to reload and which tab to show.
        /// </summary>
        public override Task GoBack(INavigationParameters aNavigationParams = null)
        {
            var aParams = new NavigationParameters();
            aParams.Add("updateLeaderboard", leaderboardUpdated);
            aParams.Add("LeaderboardMode", leaderboardMode);

            return base.GoBack(aParams);
        }

        #region Bindable Properties

        /// <summary>
        /// Raises ShowTab's change on every set so the tab strip follows the selection.
        /// </summary>
        private EndScreenViewModel.LeaderboardMode leaderboardMode
        {
            get => _leaderboardMode;
            set
            {
                _leaderboardMode = value;
                this.RaisePropertyChanged(nameof(ShowTab));
            }
        }

        /// <summary>
        /// Any assignment also sets leaderboardUpdated, so even clearing the flag after a reload
        /// counts as an update for GoBack.
        /// </summary>
        private bool updateLeaderboard
        {
            get => _updateLeaderboard;
            set
            {
                _updateLeaderboard = value;
                leaderboardUpdated = true;
            }
        }

        public override string Title
        {
            get => nextContentOnCreated?.Track?.PageTitle;
        }

        public override string Subtitle
        {
            get => "Results Leaderboard";
        }

        public override bool HasBackButton
        {
            get => true;
        }

        /// <summary>
        /// Equal values are skipped; a new selection raises change notices for the header
        /// properties derived from it.
        /// </summary>
        private Infrastructure.SongSelection nextContentOnCreated
        {
            get => _nextContentOnCreated;
            set
            {
                if (_nextContentOnCreated == value) return;
                _nextContentOnCreated = value;
                this.RaisePropertyChanged(nameof(Title));
                this.RaisePropertyChanged(nameof(TrackArt));
                this.RaisePropertyChanged(nameof(TrackArtist));
                this.RaisePropertyChanged(nameof(TrackName));
                this.RaisePropertyChanged(nameof(WorkoutType));
                this.RaisePropertyChanged(nameof(TrackTime));
                this.RaisePropertyChanged(nameof(Difficulty));
            }
        }

        public ImageSource TrackArt
        {
            get => nextContentOnCreated?.Track?.GetImage();
        }

        public string TrackArtist
        {
            get => nextContentOnCreated?.Track.Artist;
        }

        public string TrackName
        {
            get => nextContentOnCreated?.Track.Name;
        }

        public ContentTypes.WorkoutTypes WorkoutType
        {
            get => nextContentOnCreated?.Track.WorkoutType ?? ContentTypes.WorkoutTypes.Unknown;
        }

        public string TrackTime
        {
            // Prefers the playtime of the current playback result, then the track length, then 0,
            // and formats the seconds with SecondsToClockString.
            get => TimeDisplay.SecondsToClockString(PlaybackService.currentResult?.PlaytimeSeconds ?? nextContentOnCreated?.Track?.LengthSeconds ?? 0);
        }

        public int? Difficulty
        {
            // Same fallback order: the result's difficulty, then the selection's, then 0, so the
            // value is not null despite its type.
            get => PlaybackService.currentResult?.Difficulty ?? nextContentOnCreated?.Difficulty ?? 0;
        }

        public bool? IsFavorite
        {
            get => isFavorite;
            set => this.RaiseAndSetIfChanged(ref isFavorite, value);
        }

        /// <summary>
        /// True only when CurrentSong's workout type is Burnout, Sprint, Endurance or Freeplay;
        /// false when there is no current song or track.
        /// </summary>
        public bool HasFavoriteButton
        {
            get => Infrastructure.ContentSelection.CurrentSong?.Track?.WorkoutType == ContentTypes.WorkoutTypes.Burnout
                   || Infrastructure.ContentSelection.CurrentSong?.Track?.WorkoutType == ContentTypes.WorkoutTypes.Sprint
                   || Infrastructure.ContentSelection.CurrentSong?.Track?.WorkoutType == ContentTypes.WorkoutTypes.Endurance
                   || Infrastructure.ContentSelection.CurrentSong?.Track?.WorkoutType == ContentTypes.WorkoutTypes.Freeplay;
        }

        public string UserDisplayName
        {
            get => userService.Account.CurrentUser.DisplayName;
        }

        public List<LeaderboardUser> DisplayLeaderboard
        {
            get => displayLeaderboard;
            set => this.RaiseAndSetIfChanged(ref displayLeaderboard, value);
        }

        public List<string> LeaderboardTabText
        {
            get => leaderboardTabText;
            set => this.RaiseAndSetIfChanged(ref leaderboardTabText, value);
        }

        public List<ICommand> LeaderboardTabCommands
        {
            get => leaderboardTabCommands;
            set => this.RaiseAndSetIfChanged(ref leaderboardTabCommands, value);
        }

        #endregion

        #region Commands

        public ReactiveCommand<Unit, Unit> LeaderboardFollowingCommand { get; set; }
        public ReactiveCommand<Unit, Unit> LeaderboardAllCommand { get; set; }
        public ReactiveCommand<string, Unit> FollowCommand { get; set; }
        public ReactiveCommand<string, Unit> UnfollowCommand { get; set; }
        public ReactiveCommand<string, Unit> PublicProfileCommand { get; set; }
        public ReactiveCommand<Unit, Unit> FavoriteCommand { get; set; }

        /// <summary>
        /// Runs a pending reload first because the reload replaces followOnlyLeaderboard, and
        /// assigning before it would show the old list. UpdateLeaderboards returns false, which
        /// clears the pending flag. Analytics get the counts after the reload.
        /// </summary>
        private async Task ShowFollowingLeaderboard()
        {
            updateLeaderboard = await UpdateLeaderboards(updateLeaderboard);
            AnalyticsClient.CheckedLeaderboardToggleTab("Following", "InDepthLeaderboard", allLeaderboard.Count, followOnlyLeaderboard.Count);
            DisplayLeaderboard = followOnlyLeaderboard;
            leaderboardMode = EndScreenViewModel.LeaderboardMode.Following;
        }

        /// <summary>
        /// Same order as the Following tab; this is also the view shown after navigation when no
        /// other mode applies.
        /// </summary>
        private async Task ShowAllLeaderboard()
        {
            updateLeaderboard = await UpdateLeaderboards(updateLeaderboard);
            AnalyticsClient.CheckedLeaderboardToggleTab("All", "InDepthLeaderboard", allLeaderboard.Count, followOnlyLeaderboard.Count);
            DisplayLeaderboard = allLeaderboard;

            leaderboardMode = EndScreenViewModel.LeaderboardMode.All;
        }

        /// <summary>
        /// Following changes who appears in the Following list, so a reload is marked pending; it
        /// runs on the next tab selection or when leaving the page.
        /// </summary>
        private async Task FollowUser(string uuid)
        {
            updateLeaderboard = true;
            await AnalyticsFollow(uuid, true);
        }

        private async Task UnfollowUser(string uuid)
        {
            updateLeaderboard = true;
            await AnalyticsFollow(uuid, false);
        }

        /// <summary>
        /// Calls the follow or unfollow service, then logs the action with the current mode and the
        /// response's follower and following counts, using -1 for any count the response lacks.
        /// </summary>
        private async Task AnalyticsFollow(string uuid, bool aFollow)
        {
            FollowResponse response;
            if (aFollow)
            {
                response = await userService.Account.FollowUser(uuid);
            }
            else
            {
                response = await userService.Account.UnFollowUser(uuid);
            }

            AnalyticsClient.FollowedUser(aFollow, "InDepthLeaderboard", leaderboardMode.ToString(), uuid, null, null, response?.FollowedBy?.Count ?? -1, response?.Following?.Count ?? -1);
        }
        #endregion

        /// <summary>
        /// async void, so OnNavigatedTo returns before this finishes, and exceptions raised here
        /// are not passed back to it.
        /// </summary>
        private async void LeaderboardParamCheck(INavigationParameters parameters)
        {
            await firstLoad;
            if (parameters.ContainsKey("EndScreen"))
            {
                localEndScreen = (EndScreenViewModel)parameters["EndScreen"];
            }

            // Marked before the tab is shown so that showing it reloads both lists for the passed
            // workout. The end screen is stored first, so that reload refreshes its lists too.
            updateLeaderboard = true;
            if (parameters.ContainsKey("nextContentOnCreated"))
            {
                nextContentOnCreated = (Infrastructure.SongSelection) parameters["nextContentOnCreated"];
            }
            
            // A passed mode that differs from the current one picks the matching tab, and values
            // other than All and Following fall back to All. A mode equal to the current one, or
            // no mode at all, shows All.
            if (parameters.ContainsKey("LeaderboardMode"))
            {
                if (leaderboardMode != (EndScreenViewModel.LeaderboardMode)parameters["LeaderboardMode"])
                {
                    switch ((EndScreenViewModel.LeaderboardMode)parameters["LeaderboardMode"])
                    {
                        case EndScreenViewModel.LeaderboardMode.All:
                            await ShowAllLeaderboard();
                            break;
                        case EndScreenViewModel.LeaderboardMode.Following:
                            await ShowFollowingLeaderboard();
                            break;
                        default:
                            leaderboardMode = EndScreenViewModel.LeaderboardMode.All;
                            await ShowAllLeaderboard();
                            break;
                    }
                }
                else
                {
                    await ShowAllLeaderboard();
                }
            }
            else
            {
                await ShowAllLeaderboard();
            }
        }

        /// <summary>
        /// Does nothing unless the flag is true and the workout's track id parses as an int. For
        /// example, an id of "1234" loads track 1234, while a non-numeric or missing id leaves
        /// every list as it was. Both full lists are fetched at the selection's difficulty. When an
        /// end screen was passed in, its seven-entry lists are refreshed as well, and it keeps
        /// showing the list it showed before, with a null display counting as All. Returns false so
        /// callers can clear their pending flag with the result.
        /// </summary>
        public async Task<bool> UpdateLeaderboards(bool updateLeaderboard)
        {
           if (updateLeaderboard)
           {
               if (int.TryParse(nextContentOnCreated?.Track?.Id, out int trackID))
               {
                   allLeaderboard = await contentService.GetLeaderboard(trackID, nextContentOnCreated!.Difficulty);
                   followOnlyLeaderboard = await contentService.GetLeaderboard(trackID, nextContentOnCreated!.Difficulty, followingOnly:true, uuid:userService.Account.CurrentUser.Uuid);
                    if (localEndScreen is { })
                    {
                        var showingAll = localEndScreen.DisplayLeaderboard == null || localEndScreen.DisplayLeaderboard == localEndScreen.AllLeaderboard;
                        localEndScreen.AllLeaderboard = await contentService.GetLeaderboard(trackID, nextContentOnCreated!.Difficulty, maxResults:7);
                        localEndScreen.FollowOnlyLeaderboard = await contentService.GetLeaderboard(trackID, nextContentOnCreated!.Difficulty, followingOnly: true, maxResults:7, uuid: userService.Account.CurrentUser.Uuid);
                        localEndScreen.DisplayLeaderboard = showingAll ? localEndScreen.AllLeaderboard : localEndScreen.FollowOnlyLeaderboard;
                    }
                    // Counts use the n0 format, so 1234 entries read ALL (1,234) under a culture
                    // that groups digits with commas.
                    LeaderboardTabText = new List<string>
                {
                    $"ALL ({allLeaderboard.Count.ToString("n0")})",
                    $"FOLLOWING ({followOnlyLeaderboard.Count.ToString("n0")})"
                    };
               }
            }

            return false;
        }

        /// <summary>
        /// Runs any reload still pending, such as one left by a follow or unfollow, which also
        /// refreshes the end screen's lists on the way back.
        /// </summary>
        public override async void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);
            updateLeaderboard = await UpdateLeaderboards(updateLeaderboard);
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            LeaderboardParamCheck(parameters);
        }

        #region UI Bindings

        /// <summary>
        /// Maps the mode to a tab index: modes above All give their enum value minus one, and All
        /// or lower give 0.
        /// </summary>
        public int ShowTab
        {
            get
            {
                if (leaderboardMode > EndScreenViewModel.LeaderboardMode.All)
                    return (int) leaderboardMode - 1;
                return 0;
            }
        }

        /// <summary>
        /// Tapping one's own entry does nothing. The target uuid is handed over through the static
        /// PublicProfileViewModel.UUID, so it is set before navigating.
        /// </summary>
        private async Task GoToPublicProfile(string uuid)
        {
            if (uuid == userService.Account.CurrentUser.Uuid) return;
            PublicProfileViewModel.UUID = uuid;
            await NavigateAsync("PublicProfile",null, false);
        }
        #endregion
    }
}
