/*
 * Shows the details of the community challenge held in the static PlaybackService.currentRound and
 * lets the user act on it. Two challenge type ids are handled: 1, a round of tracks to play, and
 * 2, a completion challenge the user opts into. The constructor sets State from the round, and
 * reactive pipelines turn State, difficulty and completion flags into the button and completion
 * styling. ShowInfo then runs in the background to load round art or completion results.
 * AdvanceCommand either queues the round's tracks and navigates on, or joins the completion
 * challenge. GoBack clears the shared round, so it must not be read after leaving.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Galnovik;
using Galnovik.Api.Models.Workouts;
using velreza.Analytics;
using velreza.Controls;
using velreza.Infrastructure;
using Galnovik.Services.Content;
using Galnovik.Services.User;
using Galnovik.XamarinForms.Themes;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using Xamarin.Forms;

namespace velreza.ViewModels
{
    public class CommunityChallengeDescriptionViewModel : TopBarViewModelBase
    {
        /// <summary>
        /// NULL is the default value of the state field, so it stays NULL when the challenge type
        /// id is neither 1 nor 2; in that case the button text is empty and the colors are
        /// transparent.
        /// </summary>
        public enum ChallengeStates
        {
            NULL,
            Round,
            CompletionNotOptedIn,
            CompletionOptedIn,
        }

        #region Bindable Properties

        /// <summary>
        /// Field initializers run before the constructor body, so this captures the round's name at
        /// construction and is null when no round is set.
        /// </summary>
        private string challengeName = PlaybackService.currentRound?.name;
        public string ChallengeName
        {
            get => challengeName;
            set => this.RaiseAndSetIfChanged(ref challengeName, value);
        }

        private string challengeDescription = PlaybackService.currentRound?.description;
        public string ChallengeDescription
        {
            get => challengeDescription;
            set => this.RaiseAndSetIfChanged(ref challengeDescription, value);
        }

        /// <summary>
        /// Filled in only by ShowInfo for completion challenges; round challenges leave it empty.
        /// </summary>
        private string challengeCompletion = string.Empty;
        public string ChallengeCompletion
        {
            get => challengeCompletion;
            set => this.RaiseAndSetIfChanged(ref challengeCompletion, value);
        }

        private bool showCompletedActivity;
        public bool ShowCompletedActivity
        {
            get => showCompletedActivity;
            set => this.RaiseAndSetIfChanged(ref showCompletedActivity, value);
        }

        private bool showRoundInfo;
        public bool ShowRoundInfo
        {
            get => showRoundInfo;
            set => this.RaiseAndSetIfChanged(ref showRoundInfo, value);
        }

        private ChallengeStates state;
        public ChallengeStates State
        {
            get => state;
            set => this.RaiseAndSetIfChanged(ref state, value);
        }

        /// <summary>
        /// Null means progress is not known yet; ShowInfo sets it to 100 for a completed round, or
        /// to the first result's percentComplete for a completion challenge.
        /// </summary>
        private int? progress;
        public int? Progress
        {
            get => progress;
            set => this.RaiseAndSetIfChanged(ref progress, value);
        }

        private readonly ObservableAsPropertyHelper<string> buttonText;
        public string ButtonText => buttonText.Value;

        private readonly ObservableAsPropertyHelper<Color> buttonColor;
        public Color ButtonColor => buttonColor.Value;

        private readonly ObservableAsPropertyHelper<Color> buttonTextColor;
        public Color ButtonTextColor => buttonTextColor.Value;

        private readonly ObservableAsPropertyHelper<Color> completionBackground;
        public Color CompletionBackground => completionBackground.Value;

        private ObservableCollection<ResultEntry> resultsDisplay = new ObservableCollection<ResultEntry>();
        public ObservableCollection<ResultEntry> ResultsDisplay
        {
            get => resultsDisplay;
            set => this.RaiseAndSetIfChanged(ref resultsDisplay, value);
        }

        private List<string> roundArt = new List<string>();
        public List<string> RoundArt
        {
            get => roundArt;
            set => this.RaiseAndSetIfChanged(ref roundArt, value);
        }

        /// <summary>
        /// Holds -1 only until the constructor calls SetAllDifficulties with the saved preference.
        /// </summary>
        private int selectedDifficulty = -1;
        public int SelectedDifficulty
        {
            get => selectedDifficulty;
            set => this.RaiseAndSetIfChanged(ref selectedDifficulty, value);
        }

        /// <summary>
        /// Only the flip matters, not the value itself; each flip changes ForceLeaderboardUpdate so
        /// a bound leaderboard can refresh.
        /// </summary>
        private bool toggleLeaderboardUpdate;
        public bool ToggleLeaderboardUpdate
        {
            get => toggleLeaderboardUpdate;
            set => this.RaiseAndSetIfChanged(ref toggleLeaderboardUpdate, value);
        }

        private bool justCompleted;
        public bool JustCompleted
        {
            get => justCompleted;
            set => this.RaiseAndSetIfChanged(ref justCompleted, value);
        }

        /// <summary>
        /// Combines difficulty and toggle into one number, for example difficulty 2 gives -98 with
        /// the toggle off and 102 with it on, so a change to either input yields a new value.
        /// </summary>
        private ObservableAsPropertyHelper<int> forceLeaderboardUpdate;
        public int ForceLeaderboardUpdate
        {
            get => forceLeaderboardUpdate.Value;
        }
        #endregion
        #region Commands

        public ReactiveCommand<Unit, Unit> AdvanceCommand { get; private set; }
        /// <summary>
        /// Takes the new difficulty index and routes it through SetAllDifficulties, which also
        /// saves it as the user's preference.
        /// </summary>
        public ReactiveCommand<int, Unit> ChangeDifficultyCommand { get; set; }

        #endregion
        #region IsVisible Controls

        private ObservableAsPropertyHelper<bool> showCheck;
        public bool ShowCheck => showCheck.Value;

        #endregion

        #region Getters    

        public IUserService UserService { get; private set; }

        public IContentService ContentService { get; private set; }

        public override string Title => "CHALLENGES";

        public override string Subtitle => "COMMUNITY ROUND";

        public override bool HasBackButton => true;

        /// <summary>
        /// Relies on the implicit string-to-ImageSource conversion; null when there is no round.
        /// </summary>
        public ImageSource ChallengeImage => PlaybackService.currentRound?.detailImageUrl;

        /// <summary>
        /// Converted to local time and formatted month/day/year; null when there is no round or no
        /// start time.
        /// </summary>
        public string StartDate
        {
            get
            {
                DateTime? start = PlaybackService.currentRound?.startAt;
                return start?.ToLocalTime().ToString("MM/dd/yyyy");
            }
        }

        public string EndDate
        {
            get
            {
                DateTime? end = PlaybackService.currentRound?.endAt;
                return end?.ToLocalTime().ToString("MM/dd/yyyy");
            }
        }

        /// <summary>
        /// Counts down in days, or in hours when less than a day remains; for example 2 days 5
        /// hours gives "2", 7 hours gives "7" and 40 minutes gives "&lt;1".
        /// </summary>
        public string DaysLeft
        {
            get
            {
                if (PlaybackService.currentRound?.endAt is null)
                    return string.Empty;
                // endAt is compared with DateTime.UtcNow, so it is treated as a UTC time.
                if (DateTime.UtcNow > PlaybackService.currentRound.endAt)
                    return "Ended";
                TimeSpan remaining = PlaybackService.currentRound.endAt.Value - DateTime.UtcNow;
                if (remaining.Days < 1)
                    return remaining.Hours < 1 ? "<1" : remaining.Hours.ToString("n0");
                return remaining.Days.ToString("n0");
            }
        }

        /// <summary>
        /// Labels the DaysLeft value; it switches to hours under the same under-one-day rule, and a
        /// missing or passed end date falls back to the day label.
        /// </summary>
        public string DaysLeftTitle
        {
            get
            {
                if (PlaybackService.currentRound?.endAt is null ||
                                DateTime.UtcNow > PlaybackService.currentRound?.endAt)
                    return "DAYS LEFT";
                if ((PlaybackService.currentRound.endAt.Value - DateTime.UtcNow).Days < 1)
                    return "HOURS LEFT";
                return "DAYS LEFT";
            }
        }

        #endregion
        #region Constructor
        /// <summary>
        /// WhenAnyValue emits the current value when subscribed, so setting the difficulty before
        /// the pipelines are built still feeds the initial ForceLeaderboardUpdate.
        /// </summary>
        public CommunityChallengeDescriptionViewModel(INavigationService _navigation, IUserService userService, IContentService contentService) : base(_navigation)
        {
            UserService = userService;
            ContentService = contentService;
            AdvanceCommand = ReactiveCommand.CreateFromTask(Advance);
            ChangeDifficultyCommand = ReactiveCommand.Create<int>(SetAllDifficulties);
            SetAllDifficulties(userService.Preferences.LastDifficulty);

            // Each styling property derives only from State; the ToProperty helpers must exist
            // before State is assigned below for their getters to report the current state.
            buttonText = this.WhenAnyValue(x => x.State)
             .Select(x => x
                 switch
                 {
                     ChallengeStates.Round => "Continue",
                     ChallengeStates.CompletionNotOptedIn => "Join Challenge",
                     ChallengeStates.CompletionOptedIn => "Challenge Accepted!",
                     _ => string.Empty,
                 }).ToProperty(this, x => x.ButtonText);
            buttonColor = this.WhenAnyValue(x => x.State)
                         .Select(x => x
                             switch
                             {
                                 ChallengeStates.Round or ChallengeStates.CompletionNotOptedIn => DarkTheme.GetXColorByName("PrimaryMain"),
                                 ChallengeStates.CompletionOptedIn => DarkTheme.GetXColorByName("NeutralsGray1"),
                                 _ => Color.Transparent,
                             }).ToProperty(this, x => x.ButtonColor);
            buttonTextColor = this.WhenAnyValue(x => x.State)
                              .Select(x => x
                                     switch
                                  {
                                      ChallengeStates.Round or ChallengeStates.CompletionNotOptedIn => DarkTheme.GetXColorByName("TextLightPrimary"),
                                      ChallengeStates.CompletionOptedIn => DarkTheme.GetXColorByName("TextDarkQuaternary"),
                                      _ => Color.Transparent,
                                  }).ToProperty(this, x => x.ButtonTextColor);
            completionBackground = this.WhenAnyValue(x => x.State)
                              .Select(x => x
                                  switch
                                  {
                                      ChallengeStates.CompletionNotOptedIn or ChallengeStates.CompletionOptedIn => DarkTheme.GetXColorByName("NeutralsGray4"),
                                      _ => Color.Transparent,
                                  }).ToProperty(this, x => x.CompletionBackground);


            // CombineLatest waits until both inputs have emitted, which WhenAnyValue does
            // immediately on subscription.
            forceLeaderboardUpdate = this.WhenAnyValue(x => x.SelectedDifficulty)
                                         .CombineLatest(this.WhenAnyValue(x => x.ToggleLeaderboardUpdate),
                                                        (difficulty, toggle) => difficulty + (toggle ? 100 : -100))
                                         .ToProperty(this, x => x.ForceLeaderboardUpdate);

            // The check shows right after a round is completed or when progress is exactly 100; a
            // null Progress alone never shows it.
            showCheck = this.WhenAnyValue(x => x.JustCompleted)
                            .CombineLatest(this.WhenAnyValue(x => x.Progress),
                                           (jc, p) => jc || p == 100)
                            .ToProperty(this, x => x.ShowCheck);

            switch (PlaybackService.currentRound?.challengeType?.id)
            {
                case 1:
                    State = ChallengeStates.Round;
                    // Subscribes so a round finished while this page exists updates the header and
                    // leaderboard.
                    PlaybackService.currentRound.RoundCompleted += RoundCompleted;
                    // A round already completed before the page opened replays the handler at
                    // once; the handler ignores its sender and args, so nulls are acceptable.
                    if (PlaybackService.currentRound.JustCompleted)
                        RoundCompleted(null, null);
                    break;
                case 2:
                    // Completion challenges pick the button style from whether the user has
                    // already opted in.
                    State = PlaybackService.currentRound.OptedIn ? ChallengeStates.CompletionOptedIn : ChallengeStates.CompletionNotOptedIn;
                    break;
            }
            // Not awaited; ShowInfo catches and logs its own exceptions, so a failed load leaves
            // the page in its initial state.
            Task.Run(ShowInfo);
        }
        #endregion
        #region Methods        

        private async Task ShowInfo()
        {
            try
            {
                switch (PlaybackService.currentRound?.challengeType?.id)
                {
                    #region Round
                    case 1:
                        if (PlaybackService.currentRound.content is not null &&
                            PlaybackService.currentRound.content.Count > 0)
                        {
                            // A new list is assigned rather than filling the existing one, because
                            // List raises no change events and RaiseAndSetIfChanged needs a new
                            // reference.
                            RoundArt = new List<string>(PlaybackService.currentRound.content.Select(x => x.imageUrl));
                            ShowRoundInfo = true;
                            if (PlaybackService.currentRound.IsCompleted)
                                Progress = 100;
                        }
                        break;
                    #endregion
                    #region Completion

                    case 2:
                        int numerator = 0;
                        int denominator;
                        // The awaited call returns a challenge whose results list is read
                        // directly, so a null response throws and is logged by the catch below.
                        List<CommunityChallengeResult> results = (await UserService.WorkoutHistory.GetSpecificCommunityChallenge(
                            PlaybackService.currentRound.id.Value,
                            UserService.Preferences.LastDifficulty,
                            7,
                            false)).results;
                        if (results is not null && results.Count > 0)
                        {
                            // Only the first result supplies the percentage; the full list is also
                            // stored back on the shared round.
                            Progress = results[0].percentComplete;
                            PlaybackService.currentRound.results = results;
                            int count = 0;
                            foreach (var result in results)
                            {
                                if (result?.Workouts is not null)
                                {
                                    // count grows each time the callback passed to
                                    // AddRangeMainThread runs, and that count becomes the
                                    // displayed number of completed activities.
                                    await ResultsDisplay.AddRangeMainThread(result.Workouts.Select(workout => new ResultEntry(workout)), false,
                                    _ =>
                                    {
                                        ShowCompletedActivity = true;
                                        count++;
                                    });
                                }
                            }
                            numerator = count;
                        }
                        if (Progress == null)
                            Progress = 0;
                        // A missing criteria or CountNeeded gives 0, which the block below
                        // replaces with a derived denominator.
                        denominator = PlaybackService.currentRound?.criteria?.CountNeeded ?? 0;
                        // Ensures the shown target is never below the number done. With 5 done at
                        // 50% the target becomes 5 / 0.5 = 10; at 100% it becomes 5; at 0% it
                        // becomes max(10, 1) = 10; with 0 done at 0% it becomes 1. With 4 done and
                        // CountNeeded 10 nothing changes and it shows 4/10.
                        if (numerator >= denominator)
                        {
                            if (Progress is not 0 and not null)
                                denominator = (int)((float)numerator / (Progress.Value / 100f));
                            else if (Progress is null)
                                denominator = numerator + 1;
                            else
                                denominator = Math.Max(numerator * 2, 1);
                        }
                        // Percent mode shows, for example, "37% COMPLETED"; otherwise the count
                        // form, such as "4/10 COMPLETED".
                        if (PlaybackService.currentRound?.criteria?.showProgressAsPercent == true)
                            ChallengeCompletion = $"{Progress:n0}% COMPLETED";
                        else
                            ChallengeCompletion = $"{numerator:n0}/{denominator:n0} COMPLETED";
                        break;
                        #endregion
                }
            }
            catch (Exception e)
            {
                // The error is only logged, so properties set before the failure keep their
                // values.
                Log.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Runs for AdvanceCommand; for rounds it builds the song selection and moves to difficulty
        /// selection, and for completion challenges it joins.
        /// </summary>
        private async Task Advance()
        {
            switch (PlaybackService.currentRound?.challengeType?.id)
            {
                #region Round
                case 1:
                    if (PlaybackService.currentRound.content is null)
                        break;
                    foreach (CommunityChallengeContent track in PlaybackService.currentRound.content)
                    {
                        // The last flag asks for tablet content when running on a tablet; tracks
                        // that come back null are skipped.
                        Galnovik.Services.Content.Content song = await ContentService.GetContentByID(track.id, false, Device.Idiom == TargetIdiom.Tablet);
                        if (song is not null)
                        {
                            ContentSelection.Add(new SongSelection
                            {
                                Track = song,
                                Difficulty = UserService.Preferences.LastDifficulty,
                            });
                        }
                    }
                    // Navigation happens only if every track was resolved; otherwise the partial
                    // selection is cleared so no incomplete round is started.
                    if (ContentSelection.SelectedSongs.Count() == PlaybackService.currentRound.content.Count)
                    {
                        AnalyticsClient.ContinueRound(PlaybackService.currentRound, UserService.Preferences.LastDifficulty);
                        await NavigateAsync("DifficultySelect");
                    }
                    else
                        ContentSelection.Clear();
                    break;
                #endregion
                #region Completion

                case 2:
                    // Joining again is skipped once opted in, so repeated taps send no further
                    // requests.
                    if (PlaybackService.currentRound.OptedIn)
                        return;
                    // Analytics is sent and State becomes CompletionOptedIn whether or not the
                    // join returned a challenge; results reload only when it did.
                    CommunityChallenge optInChallenge = await UserService.WorkoutHistory.JoinCompletionChallenge(PlaybackService.currentRound.id.Value);
                    AnalyticsClient.JoinCommunityChallenge(PlaybackService.currentRound);
                    if (optInChallenge is not null)
                        await ShowInfo();
                    State = ChallengeStates.CompletionOptedIn;
                    break;
                    #endregion
            }
        }

        public void SelectResult(object sender, EventArgs e)
        {
            // Passes the displayed results, services, this view model and a source tag to the
            // shared ResultEntry handler.
            ResultEntry.SelectResult(sender, e, ResultsDisplay, UserService, this, "CommunityChallenge");

        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // Clearing on arrival stops songs queued from a previous visit from being added to
            // again by Advance.
            ContentSelection.Clear();
            base.OnNavigatedTo(parameters);
        }

        public override Task GoBack(INavigationParameters aNavigationParams = null)
        {
            // Resets the completion flag and releases the shared round so the next challenge page
            // does not show a stale one; the incoming navigation parameters are dropped.
            if (PlaybackService.currentRound is not null)
            {
                PlaybackService.currentRound.JustCompleted = false;
                PlaybackService.currentRound = null;
            }
            return base.GoBack(null);
        }

        /// <summary>
        /// Saves the difficulty as the preference used by ShowInfo and Advance, and updates
        /// SelectedDifficulty, which drives the leaderboard refresh value.
        /// </summary>
        public void SetAllDifficulties(int newDifficulty)
        {
            UserService.Preferences.LastDifficulty = newDifficulty;
            SelectedDifficulty = newDifficulty;
        }

        /// <summary>
        /// Exposes UpdateLeaderboard as a delegate so a bound control can call it.
        /// </summary>
        public Func<Task<AllFollowingLeaderboardGroup>> LeaderboardUpdate => UpdateLeaderboard;

        /// <summary>
        /// Only round challenges have leaderboards. Two requests for the selected difficulty fill
        /// the all-users and follow-only lists, and a missing leaderboard leaves that list unset.
        /// Returns null for other challenge types or on any exception.
        /// </summary>
        public async Task<AllFollowingLeaderboardGroup> UpdateLeaderboard()
        {
            try
            {
                if (PlaybackService.currentRound is not null && PlaybackService.currentRound.challengeType?.id == 1)
                {
                    var retVal = new AllFollowingLeaderboardGroup();

                    CommunityChallenge roundWithLeaderboardData = await UserService.WorkoutHistory.GetSpecificCommunityChallenge(
                        PlaybackService.currentRound.id.Value,
                        SelectedDifficulty,
                        null,
                        false);
                    if (roundWithLeaderboardData?.leaderboard is not null)
                        retVal.AllLeaderboard = roundWithLeaderboardData.leaderboard;

                    roundWithLeaderboardData = await UserService.WorkoutHistory.GetSpecificCommunityChallenge(
                        PlaybackService.currentRound.id.Value,
                        SelectedDifficulty,
                        null,
                        true);
                    if (roundWithLeaderboardData?.leaderboard is not null)
                        retVal.FollowOnlyLeaderboard = roundWithLeaderboardData.leaderboard;

                    return retVal;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
            return null;
        }

        /// <summary>
        /// Replaces the header with a completion message, shows the check through JustCompleted,
        /// and flips the toggle so the leaderboard refreshes.
        /// </summary>
        private void RoundCompleted(object sender, EventArgs args)
        {
            ChallengeName = "Challenge Completed!";
            ChallengeDescription = string.Empty;
            JustCompleted = true;
            ToggleLeaderboardUpdate = !ToggleLeaderboardUpdate;
        }
        #endregion
    }
}
