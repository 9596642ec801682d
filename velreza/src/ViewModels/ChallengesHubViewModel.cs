/*
 * Backs the challenges tab: loads the member's 1v1 matches for the chosen tab and the running
 * community challenges, and turns card taps into accept, decline, result and community-challenge
 * actions. LoadMatches fills Matches and is rerun by navigation, tab changes, the following-only
 * switch and declines, reading activeTab and FollowingOnly at call time. Actions hand their data
 * to later screens through the static ContentSelection and PlaybackService before navigating, so
 * those must be set first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Galnovik;
using Galnovik.Services.Content;
using Galnovik.Services.Gameplay;
using Galnovik.Services.User;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using velreza.Analytics;
using velreza.Infrastructure;
using Xamarin.Forms;
using static Galnovik.Services.Content.ContentTypes;

namespace velreza.ViewModels
{
    /// <summary>
    /// Challenges tab: the inbox of 1v1 matches, either the open ones sent to this member or the
    /// finished ones, and the community challenges running now.
    /// </summary>
    public class ChallengesHubViewModel : BottomBarViewModelBase
    {
        readonly IUserService userService;
        readonly IContentService contentService;

        public ChallengesHubViewModel(INavigationService navigationService, IUserService userService, IContentService contentService) : base(navigationService, userService)
        {
            this.userService = userService;
            this.contentService = contentService;

            // The cards pass the match id as the command parameter.
            AcceptCommand = ReactiveCommand.CreateFromTask<int?>(Accept);
            DeclineCommand = ReactiveCommand.CreateFromTask<int?>(Decline);
            ViewResultCommand = ReactiveCommand.CreateFromTask<int?>(ViewResult);
            // Passes the tapped challenge itself rather than an id.
            ViewCommunityChallengeCommand = ReactiveCommand.CreateFromTask<CommunityChallenge>(ViewCommunityChallenge);

            // Index 0 shows the open matches and index 1 the finished ones, matching TabText. Set
            // here because the page binds both once.
            TabCommands = new List<ICommand>
            {
                ReactiveCommand.CreateFromTask(() => ChangeTab(true)),
                ReactiveCommand.CreateFromTask(() => ChangeTab(false))
            };

            // The first value is the default, before the switch has been flipped; every later
            // flip reloads the matches.
            this.WhenAnyValue(x => x.FollowingOnly).Skip(1).Subscribe(async followingOnly =>
            {
                // activeTab is logged as it stands, so the event records which tab the switch was
                // flipped on.
                AnalyticsClient.ToggledFollowOnly(activeTab, followingOnly);
                // The subscription handler is async, so the reload runs without the switch
                // waiting; LoadMatches catches its own errors.
                await LoadMatches();
            });

            // The label (32) and scroll area (160) collapse to 0 while there are no community
            // challenges; both handlers are attached to the collection created with the field.
            CommunityChallenges.CollectionChanged += (sender, args) => CommunityLabelHeight = (CommunityChallenges?.Count > 0) ? 32 : 0;
            CommunityChallenges.CollectionChanged += (sender, args) => CommunityScrollHeight = (CommunityChallenges?.Count > 0) ? 160 : 0;
        }

        #region States

        public override string Title => "CHALLENGES";

        public override int NavbarTab => 2;

        public override bool HasSettingsCog => true;

        #endregion

        #region Actions
        public ReactiveCommand<int?, Unit> AcceptCommand { get; private set; }
        public ReactiveCommand<int?, Unit> DeclineCommand { get; private set; }
        public ReactiveCommand<int?, Unit> ViewResultCommand { get; private set; }
        public ReactiveCommand<CommunityChallenge, Unit> ViewCommunityChallengeCommand { get; private set; }
        public List<ICommand> TabCommands { get; private set; }
        #endregion

        #region Data
        /// <summary>
        /// Builds a new list on each read; its index order must match TabCommands.
        /// </summary>
        public List<string> TabText => new List<string> { "ACTIVE", "COMPLETED" };

        public ObservableCollection<Match> Matches
        {
            get => matches;
            set => this.RaiseAndSetIfChanged(ref matches, value);
        }

        /// <summary>
        /// Passed to GetMatches on every load; changing it reloads through the subscription in the
        /// constructor.
        /// </summary>
        public bool FollowingOnly
        {
            get => followingOnly;
            set => this.RaiseAndSetIfChanged(ref followingOnly, value);
        }

        /// <summary>
        /// ShowExplainer and ShowNoMatches are never both true, and both are false when Matches has
        /// items; LoadMatches sets them after each load.
        /// </summary>
        public bool ShowExplainer
        {
            get => showExplainer;
            set => this.RaiseAndSetIfChanged(ref showExplainer, value);
        }

        public string ExplainerText
        {
            get => explainerText;
            set => this.RaiseAndSetIfChanged(ref explainerText, value);
        }

        public bool ShowNoMatches
        {
            get => showNoMatches;
            set => this.RaiseAndSetIfChanged(ref showNoMatches, value);
        }

        /// <summary>
        /// The sum of ChallengeCard's fixed row heights.
        /// </summary>
        public double MatchRowHeight => 254d;

        public ObservableCollection<CommunityChallenge> CommunityChallenges
        {
            get => communityChallenges;
            set => this.RaiseAndSetIfChanged(ref communityChallenges, value);
        }

        public double CommunityLabelHeight
        {
            get => communityLabelHeight;
            set => this.RaiseAndSetIfChanged(ref communityLabelHeight, value);
        }

        public double CommunityScrollHeight
        {
            get => communityScrollHeight;
            set => this.RaiseAndSetIfChanged(ref communityScrollHeight, value);
        }

        /// <summary>
        /// True shows the open matches; changed only by ChangeTab and read by LoadMatches and the
        /// analytics calls.
        /// </summary>
        private bool activeTab = true;
        private ObservableCollection<Match> matches = new ObservableCollection<Match>();
        private bool followingOnly;
        private bool showExplainer;
        /// <summary>
        /// Starts with the open-tab text, matching activeTab's initial true.
        /// </summary>
        private string explainerText = "Matches sent to you by other Fighters will appear here.";
        private bool showNoMatches;
        private ObservableCollection<CommunityChallenge> communityChallenges = new ObservableCollection<CommunityChallenge>();
        private double communityLabelHeight;
        private double communityScrollHeight;
        #endregion

        #region Loading
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // Runs off the UI thread and is not awaited, so navigation does not wait on the
            // requests; results reach the bound collections through AddRangeMainThread. Every
            // visit reloads both lists, matches first.
            _ = Task.Run(async () =>
            {
                await LoadMatches();

                // The community load has its own try so a failure there is logged, since nothing
                // awaits this task.
                try
                {
                    await CommunityChallenges.AddRangeMainThread(await userService.WorkoutHistory.GetActiveCommunityChallenges(), true);
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);
                }
            });
        }

        /// <summary>
        /// Open matches are the ones waiting for this member or accepted and not yet played;
        /// those this member sent wait on the rival, so they are left out, as for the new-challenge
        /// dot. Finished matches are listed from both sides.
        /// </summary>
        async Task LoadMatches()
        {
            try
            {
                // Set on the static Match.currentUserId from the current account on each load,
                // before the list is built.
                Match.currentUserId = userService.Account.CurrentUser.Uuid;

                var filters = activeTab
                    ? new List<ChallengeStatus> { ChallengeStatus.Waiting, ChallengeStatus.PendingSelf }
                    : new List<ChallengeStatus> { ChallengeStatus.ClosedFinalResults };
                var response = await userService.WorkoutHistory.GetMatches(null, null, FollowingOnly, filters);

                // A null response is treated as an empty list. On the open tab, a match whose
                // challengedUuid belongs to another member is dropped; the finished tab keeps
                // everything returned.
                await Matches.AddRangeMainThread((response?.challenges ?? new List<Match>())
                    .Where(x => !activeTab || x.challengedUuid == userService.Account.CurrentUser.Uuid), true);
            }
            catch (Exception e)
            {
                // After an error the flags below are still computed, from whatever Matches holds.
                Log.Error(e, e.Message);
            }

            // The explainer stands in for the empty list until this member has sent matches.
            ShowExplainer = Matches.Count == 0 && !userService.Preferences.GetPromptShown("1v1MatchExplainer");
            // Example: no matches and the explainer prompt already marked shown give ShowExplainer
            // false and ShowNoMatches true.
            ShowNoMatches = Matches.Count == 0 && !ShowExplainer;
        }
        #endregion

        #region Private
        async Task ChangeTab(bool active)
        {
            // Set before LoadMatches, which reads it to choose the filters.
            activeTab = active;
            AnalyticsClient.ToggleMatchTab(active, true);
            ExplainerText = active ? "Matches sent to you by other Fighters will appear here." : "Finished Matches and their results will appear here.";
            await LoadMatches();
        }

        /// <summary>
        /// Selects the match's content at the match's difficulty and opens the match preplay
        /// screen, which reads the match from PlaybackService.
        /// </summary>
        async Task Accept(int? id)
        {
            // Looks only in the loaded list, as Decline and ViewResult do; an unknown id, or one
            // whose card is gone after a reload, returns without any request.
            var match = Matches.FirstOrDefault(x => x.id == id);
            if (match == null) return;

            try
            {
                // A track the content service cannot find ends the action before any shared state
                // changes.
                var track = await contentService.GetContentByID(match.contentId, false, Device.Idiom == TargetIdiom.Tablet);
                if (track == null) return;

                // Cleared first so the selection holds only this match's track.
                ContentSelection.Clear();
                // A match without a difficulty falls back to 0, DifficultyId.EASY.
                ContentSelection.Add(new SongSelection
                {
                    Track = track,
                    Difficulty = match.contentDifficulty ?? 0
                });
                // gameType comes from the fetched track's WorkoutType.
                PlaybackService.gameType = track.WorkoutType;
                PlaybackService.currentMatch = match;

                await NavigateAsync("MatchPreplay");
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }

        async Task Decline(int? id)
        {
            var match = Matches.FirstOrDefault(x => x.id == id);
            if (match == null) return;

            // Logged before the request, so the decline is recorded even when UpdateMatch fails.
            AnalyticsClient.DeclineChallenge(match);

            try
            {
                // Sends the status as the enum member's name string.
                await userService.WorkoutHistory.UpdateMatch(new UpdateMatchRequest { id = match.id, status = ChallengeStatus.DECLINED.ToString() });
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }

            // Reloads whether or not the update succeeded.
            await LoadMatches();
        }

        /// <summary>
        /// Opens the end screen for a finished match and shows the current user's own workout from
        /// it. A null id, or an id not found in Matches, does nothing.
        /// </summary>
        async Task ViewResult(int? id)
        {
            var match = Matches.FirstOrDefault(x => x.id == id);
            if (match == null) return;

            try
            {
                // Chooses this member's own workout: the challenged side's workout id if this
                // member was challenged, otherwise the challenger's; a side with no workout yet
                // yields null and the method returns.
                int? result = match.challengedUuid == userService.Account.CurrentUser.Uuid ? match.challengedWorkoutId : match.challengerWorkoutId;
                if (!result.HasValue) return;

                var historyEntry = await userService.WorkoutHistory.GetResultByID(result.Value, false);
                PlaybackService.currentMatch = match;
                // difficulty.Value throws when the entry has no difficulty; the catch below logs
                // it and the end screen is not opened.
                PlaybackService.currentResult = new SessionResult
                {
                    PunchCount = historyEntry.PunchesHit,
                    BestStreak = historyEntry.MaxCombo,
                    Score = historyEntry.Score,
                    AverageForceRating = historyEntry.ForceRating,
                    Velocity = historyEntry.Velocity,
                    SongNoteCount = historyEntry.PunchesTotal,
                    PlaytimeSeconds = historyEntry.PlayTimeSeconds,
                    Difficulty = historyEntry.difficulty.Value,
                    PersonalBest = historyEntry.isPersonalBest,
                    SocialImages = historyEntry.socialImages,
                    ResultId = historyEntry.workoutId
                };
                // HistorySong is the track FavoriteWorkout toggles when it differs from
                // CurrentSong, so favouriting from the end screen acts on this entry; Artist is
                // the artist for Boxing and the trainer otherwise, and Favorite comes from the
                // saved favourites.
                ContentSelection.HistorySong = new SongSelection
                {
                    Track = new Content
                    {
                        WorkoutType = historyEntry.WorkoutType,
                        Name = historyEntry.displayName,
                        Artist = historyEntry.WorkoutType == WorkoutTypes.Boxing ? historyEntry.artistName : historyEntry.trainerName,
                        ImageURL = historyEntry.imageUrl,
                        Id = historyEntry.contentId,
                        Favorite = userService.Preferences.CheckFavorite(historyEntry.WorkoutType, historyEntry.contentId)
                    },
                    Difficulty = historyEntry.difficulty.Value
                };
                PlaybackService.TappedPastResultType = historyEntry.type;
                await NavigateAsync("EndScreen");
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }

        /// <summary>
        /// The description screen reads the challenge from PlaybackService, so it is set before
        /// navigating.
        /// </summary>
        async Task ViewCommunityChallenge(CommunityChallenge challenge)
        {
            PlaybackService.currentRound = challenge;

            // The analytics call names this hub as where the challenge was opened.
            AnalyticsClient.ViewCommunityChallenge(challenge, "ChallengesHub");

            await NavigateAsync("CommunityChallengeDescription");
        }
        #endregion
    }
}
