/*
 * Backs the profile screen with ReactiveUI properties that the view binds to, filled from the user
 * service. The constructor wires the commands and starts reload. Reload requests the streak
 * calendar, all workout results and the profile together, then copies them into properties;
 * PerformanceTrends turns the profile metrics for a 7, 30 or 90 day window into display strings
 * and signs. ShowHistory merges the five workout result lists into one newest-first list, kept
 * both as combinedHistory and as ResultsDisplay, and UpdateFilters later rebuilds ResultsDisplay
 * from combinedHistory through FilterService and SortingService. OnNavigatedTo and OnNavigatedFrom
 * add and remove those service handlers, with a version counter so a visit that has already ended
 * does not subscribe, while the static resultsChoice carries across instances whether the history
 * tab was open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using velreza.Analytics;
using velreza.Infrastructure;
using velreza.Views;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services.Content;
using Galnovik.Services.Gameplay;
using Galnovik.Services.User;
using Galnovik.Services.User.ServerResponses;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using Xamarin.Essentials;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;

namespace velreza.ViewModels
{
    /// <summary>
    /// Most properties use RaiseAndSetIfChanged, so a binding is notified only when the assigned
    /// value differs from the stored one. Assigning a new List instance always notifies, while
    /// editing one of the List properties in place raises no property change.
    /// </summary>
    public class ProfileViewModel : BottomBarViewModelBase
    {
        private readonly IUserService userService;
        private readonly IContentService contentService;
        /// <summary>
        /// Set by the constructor when resultsChoice is non-empty. Reload invokes it right after
        /// the five result lists are filled, so ShowHistory has data to merge. OnDisappearing
        /// clears it, so a reload still running does not reopen the history.
        /// </summary>
        private Action onHistoryLoaded;

        /// <summary>
        /// Profile from the reload request. PerformanceTrends returns early while this is still
        /// null, and OnNavigatedTo reads its own profile into a local instead of replacing this
        /// one.
        /// </summary>
        private ProfileResponse userProfile;

        /// <summary>
        /// Static, so the CurrentPageChanged subscription is made once, by the first instance
        /// constructed, and shared after that. Its handler touches only the static resultsChoice,
        /// so it does not depend on which instance created it.
        /// </summary>
        private static IDisposable logoutListener;

        private ImageSource profilePic;
        public ImageSource ProfilePic
        {
            get => profilePic;
            set => this.RaiseAndSetIfChanged(ref profilePic, value);
        }

        private string username;
        public string Username
        {
            get => username;
            set => this.RaiseAndSetIfChanged(ref username, value);
        }

        /// <summary>
        /// Scaled by 1.5 on tablets: the numerator becomes 30 instead of 20, and on the next line
        /// the denominator becomes 18 instead of 12.
        /// </summary>
        public double NumeratorFontSize => 20 * (Device.Idiom == TargetIdiom.Tablet ? 1.5f : 1f);
        public double DenominatorFontSize => 12 * (Device.Idiom == TargetIdiom.Tablet ? 1.5f : 1f);

        private string location;
        public string Location
        {
            get => location;
            set => this.RaiseAndSetIfChanged(ref location, value);
        }

        private string joinedDate;
        public string JoinedDate
        {
            get => joinedDate;
            set => this.RaiseAndSetIfChanged(ref joinedDate, value);
        }

        private string longestWeeklyStreak;

        public string LongestWeeklyStreak
        {
            get => longestWeeklyStreak;
            set => this.RaiseAndSetIfChanged(ref longestWeeklyStreak, value);
        }

        private string topActivity;
        public string TopActivity
        {
            get => topActivity;
            set => this.RaiseAndSetIfChanged(ref topActivity, value);
        }

        /// <summary>
        /// Holds "-" until reload sets PunchesDay. The ACTIVITY tab command built in the
        /// constructor is enabled only once this is no longer "-".
        /// </summary>
        private string punchesToday = "-";
        /// <summary>
        /// Int view over the PunchesToday text. Reading parses the text back, with "-" read as 0.
        /// Writing posts the text update to the main thread, so PunchesToday changes after the
        /// setter returns, not during it.
        /// </summary>
        private int PunchesDay
        {
            get => punchesToday == "-" ? 0 : int.Parse(punchesToday);
            set => MainThread.BeginInvokeOnMainThread(() => PunchesToday = value.ToString());
        }
        public string PunchesToday
        {
            get => punchesToday;
            set => this.RaiseAndSetIfChanged(ref punchesToday, value);
        }

        /// <summary>
        /// Read straight from preferences with no backing field, so the view sees a new value only
        /// when OnNavigatedTo raises the change for it and for WeeklyPunchGoal.
        /// </summary>
        public int DailyPunchGoal
        {
            get => userService.Preferences.DailyPunchGoal;
        }

        private int punchesWeek;
        public int PunchesWeek
        {
            get => punchesWeek;
            // Keeps the text copy in step: setting 1234 stores 1234 here and "1234" in
            // PunchesThisWeek, which is written without thousand separators.
            set
            {
                this.RaiseAndSetIfChanged(ref punchesWeek, value);
                PunchesThisWeek = value.ToString();
            }
        }

        /// <summary>
        /// Seven times the daily goal, so a daily goal of 500 shows a weekly goal of 3500.
        /// </summary>
        public int WeeklyPunchGoal
        {
            get => userService.Preferences.DailyPunchGoal * 7;
        }

        private string punchesThisWeek = "-";
        public string PunchesThisWeek
        {
            get => punchesThisWeek;
            set => this.RaiseAndSetIfChanged(ref punchesThisWeek, value);
        }

        private string totalPunchesEver;

        public string TotalPunchesEver
        {
            get => totalPunchesEver;
            set => this.RaiseAndSetIfChanged(ref totalPunchesEver, value);
        }

        private string topGenre;

        public string TopGenre
        {
            get => topGenre;
            set => this.RaiseAndSetIfChanged(ref topGenre, value);
        }

        #region Stats
        /// <summary>
        /// Each metric in this region comes in three parts written by PerformanceTrends: the value
        /// text, the size of its change as unsigned text, and an int whose sign gives the direction
        /// of the change. The int is 0 when there is no change or no metrics.
        /// </summary>
        private string caloriesBurned;
        public string CaloriesBurned
        {
            get => caloriesBurned;
            set => this.RaiseAndSetIfChanged(ref caloriesBurned, value);
        }
        
        private string caloriesBurnedDiff;
        public string CaloriesBurnedDiff
        {
            get => caloriesBurnedDiff;
            set => this.RaiseAndSetIfChanged(ref caloriesBurnedDiff, value);
        }

        private int caloriesBurnedChange;
        public int CaloriesBurnedChange
        {
            get => caloriesBurnedChange;
            set => this.RaiseAndSetIfChanged(ref caloriesBurnedChange, value);
        }

        private string activitiesCompleted;
        public string ActivitiesCompleted
        {
            get => activitiesCompleted;
            set => this.RaiseAndSetIfChanged(ref activitiesCompleted, value);
        }
        
        private string activitiesCompletedDiff;
        public string ActivitiesCompletedDiff
        {
            get => activitiesCompletedDiff;
            set => this.RaiseAndSetIfChanged(ref activitiesCompletedDiff, value);
        }

        private int activitiesCompletedChange;
        public int ActivitiesCompletedChange
        {
            get => activitiesCompletedChange;
            set => this.RaiseAndSetIfChanged(ref activitiesCompletedChange, value);
        }

        private string activeTime;
        public string ActiveTime
        {
            get => activeTime;
            set => this.RaiseAndSetIfChanged(ref activeTime, value);
        }
        
        private string activeTimeDiff;
        public string ActiveTimeDiff
        {
            get => activeTimeDiff;
            set => this.RaiseAndSetIfChanged(ref activeTimeDiff, value);
        }

        private int activeTimeChange;
        public int ActiveTimeChange
        {
            get => activeTimeChange;
            set => this.RaiseAndSetIfChanged(ref activeTimeChange, value);
        }

        private string totalPunches;
        public string TotalPunches
        {
            get => totalPunches;
            set => this.RaiseAndSetIfChanged(ref totalPunches, value);
        }
        
        private string totalPunchesDiff;
        public string TotalPunchesDiff
        {
            get => totalPunchesDiff;
            set => this.RaiseAndSetIfChanged(ref totalPunchesDiff, value);
        }

        private int totalPunchesChange;
        public int TotalPunchesChange
        {
            get => totalPunchesChange;
            set => this.RaiseAndSetIfChanged(ref totalPunchesChange, value);
        }

        private string goodHits;
        public string GoodHits
        {
            get => goodHits;
            set => this.RaiseAndSetIfChanged(ref goodHits, value);
        }
        
        private string goodHitsDiff;
        public string GoodHitsDiff
        {
            get => goodHitsDiff;
            set => this.RaiseAndSetIfChanged(ref goodHitsDiff, value);
        }
        private int goodHitsChange;
        public int GoodHitsChange
        {
            get => goodHitsChange;
            set => this.RaiseAndSetIfChanged(ref goodHitsChange, value);
        }

        private string avgForce;
        public string AvgForce
        {
            get => avgForce;
            set => this.RaiseAndSetIfChanged(ref avgForce, value);
        }
        
        private string avgForceDiff;
        public string AvgForceDiff
        {
            get => avgForceDiff;
            set => this.RaiseAndSetIfChanged(ref avgForceDiff, value);
        }

        private int avgForceChange;
        public int AvgForceChange
        {
            get => avgForceChange;
            set => this.RaiseAndSetIfChanged(ref avgForceChange, value);
        }

        private string avgVelocity;
        public string AvgVelocity
        {
            get => avgVelocity;
            set => this.RaiseAndSetIfChanged(ref avgVelocity, value);
        }
        
        private string avgVelocityDiff;
        public string AvgVelocityDiff
        {
            get => avgVelocityDiff;
            set => this.RaiseAndSetIfChanged(ref avgVelocityDiff, value);
        }

        private int avgVelocityChange;
        public int AvgVelocityChange
        {
            get => avgVelocityChange;
            set => this.RaiseAndSetIfChanged(ref avgVelocityChange, value);
        }
        #endregion

        /// <summary>
        /// Left unchanged by reload when the calendar returns null or no dates, so it can stay
        /// null.
        /// </summary>
        private List<DateTime> streakDates;
        public List<DateTime> StreakDates
        {
            get => streakDates;
            set => this.RaiseAndSetIfChanged(ref streakDates, value);
        }

        private string matchWins;
        public string MatchWins
        {
            get => matchWins;
            set => this.RaiseAndSetIfChanged(ref matchWins, value);
        }
        
        private string leaderboardTopTens;
        public string LeaderboardTopTens
        {
            get => leaderboardTopTens;
            set => this.RaiseAndSetIfChanged(ref leaderboardTopTens, value);
        }

        /// <summary>
        /// Follows the account's Premium flag through WhenAnyValue, so IsPremium updates whenever
        /// the account raises a change for that property.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> isPremium;

        public bool IsPremium => isPremium.Value;

        /// <summary>
        /// True only while the history list is shown and has no entries.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> showNoHistory;

        public bool ShowNoHistory => showNoHistory.Value;

        /// <summary>
        /// This list and the four after it are filled by reload, each as a new List copy.
        /// DeleteWorkout later edits these copies in place, and ShowHistory merges them.
        /// </summary>
        private List<WorkoutResult> quickplayWorkoutResults;
        public List<WorkoutResult> QuickplayWorkoutResults
        {
            get => quickplayWorkoutResults;
            set => this.RaiseAndSetIfChanged(ref quickplayWorkoutResults, value);
        }

        private List<WorkoutResult> trainerWorkoutResults;
        public List<WorkoutResult> TrainerWorkoutResults
        {
            get => trainerWorkoutResults;
            set => this.RaiseAndSetIfChanged(ref trainerWorkoutResults, value);
        }

        private List<WorkoutResult> sparringSessionResults;
        public List<WorkoutResult> SparringSessionResults
        {
            get => sparringSessionResults;
            set => this.RaiseAndSetIfChanged(ref sparringSessionResults, value);
        }

        private List<WorkoutResult> buildRestoreWorkoutResults;
        public List<WorkoutResult> BuildRestoreWorkoutResults
        {
            get => buildRestoreWorkoutResults;
            set => this.RaiseAndSetIfChanged(ref buildRestoreWorkoutResults, value);
        }

        private List<WorkoutResult> freestyleWorkoutResults;
        public List<WorkoutResult> FreestyleWorkoutResults
        {
            get => freestyleWorkoutResults;
            set => this.RaiseAndSetIfChanged(ref freestyleWorkoutResults, value);
        }

        /// <summary>
        /// What the history list binds to. ShowHistory and UpdateFilters replace the whole
        /// collection on the main thread, while DeleteWorkout removes single entries in place.
        /// </summary>
        private ObservableCollection<ResultEntry> resultsDisplay = new ObservableCollection<ResultEntry>();
        public ObservableCollection<ResultEntry> ResultsDisplay
        {
            get => resultsDisplay;
            set => this.RaiseAndSetIfChanged(ref resultsDisplay, value);
        }

        /// <summary>
        /// Full merged history from ShowHistory, before filters and sorting. UpdateFilters always
        /// starts from it, so a removed filter brings entries back without a new fetch. It is
        /// assigned only in ShowHistory, so it stays null until that has run.
        /// </summary>
        private List<ResultEntry> combinedHistory;

        private bool showingResults;
        public bool ShowingResults
        {
            get => showingResults;
            set => this.RaiseAndSetIfChanged(ref showingResults, value);
        }

        private int followers;

        public int Followers
        {
            get => followers;
            set => this.RaiseAndSetIfChanged(ref followers, value);
        }

        private int following;

        public int Following
        {
            get => following;
            set => this.RaiseAndSetIfChanged(ref following, value);
        }

        private List<string> trendsTabText;
        public List<string> TrendsTabText
        {
            get => trendsTabText;
            set => this.RaiseAndSetIfChanged(ref trendsTabText, value);
        }

        private List<ICommand> trendsTabCommands;
        public List<ICommand> TrendsTabCommands
        {
            get => trendsTabCommands;
            set => this.RaiseAndSetIfChanged(ref trendsTabCommands, value);
        }

        /// <summary>
        /// Paired by index with TabCommands: OVERVIEW runs CloseHistory and ACTIVITY runs
        /// ShowHistory.
        /// </summary>
        public List<string> TabText => new List<string>{"OVERVIEW", "ACTIVITY"};

        private List<ICommand> tabCommands;
        public List<ICommand> TabCommands
        {
            get => tabCommands;
            set => this.RaiseAndSetIfChanged(ref tabCommands, value);
        }

        public ReactiveCommand<Unit, Unit> EditProfileCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> ShowFollowersCommmand { get; private set; }
        public ReactiveCommand<Unit, Unit> ShowFollowingCommmand { get; private set; }
        public ReactiveCommand<Unit, Unit> SearchCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> PunchGoalCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> Performance7DaysCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> Performance30DaysCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> Performance90DaysCommand { get; private set; }
        public ReactiveCommand<int, Unit> DeleteWorkoutCommand { get; private set; }

        /// <summary>
        /// CloseHistory sets 0 for the overview and ShowHistory sets 1 for the activity list.
        /// </summary>
        private int topTab;

        public int TopTab
        {
            get => topTab;
            set => this.RaiseAndSetIfChanged(ref topTab, value);
        }

        /// <summary>
        /// Held by CloseHistory and ShowHistory, so a tab switch cannot interleave their updates of
        /// ShowingResults, TopTab and resultsChoice.
        /// </summary>
        private object tabLock = new object();

        #region Filtering
        public ReactiveCommand<Unit, Unit> FilterButtonCommand { get; set; }
        public ReactiveCommand<object, Unit> FilterChipCommand { get; set; }
        public ReactiveCommand<ResultEntry, Unit> TapWorkoutCommand { get; set; }
        
        /// <summary>
        /// Starts at 3 until OnNavigatedTo replaces it with the integer value of the stored sort
        /// function.
        /// </summary>
        private int currentSortingMethod = 3;

        public int CurrentSortingMethod
        {
            get => currentSortingMethod;
            set => this.RaiseAndSetIfChanged(ref currentSortingMethod, value);
        }

        /// <summary>
        /// Read and written under filterButtonLock, so repeated taps while the filter page is
        /// opening start only one navigation.
        /// </summary>
        private bool filterButtonHit;
        private readonly object filterButtonLock = new object();
        /// <summary>
        /// Guards navigationVersion and the filter and sorting subscriptions made in OnNavigatedTo
        /// and removed in OnNavigatedFrom.
        /// </summary>
        private readonly object subscriptionLock = new object();
        /// <summary>
        /// Raised by one at the start of each OnNavigatedTo and again in each OnNavigatedFrom. A
        /// visit remembers its own value and subscribes only if nothing has raised the counter
        /// since. For example, a visit that takes version 4 and is left before its awaits finish
        /// sees 5 and skips subscribing.
        /// </summary>
        private int navigationVersion;

        /// <summary>
        /// Passes the unfiltered merged history under the key results. The flag is cleared only
        /// after the navigation task completes, so a second tap made before then returns at once.
        /// </summary>
        private async Task FilterButtonHit()
        {
            lock (filterButtonLock)
            {
                if (filterButtonHit) return;
                filterButtonHit = true;
            }
            var navigationParams = new NavigationParameters
            {
                { "results", combinedHistory }
            };
            await NavigateAsync("Filters", navigationParams, animated: false);

            lock (filterButtonLock)
            {
                filterButtonHit = false;
            }
        }

        /// <summary>
        /// At the end, FilterService.Clear runs before reload. Because reload is async void, the
        /// constructor returns while the data requests are still running.
        /// </summary>
        public ProfileViewModel(INavigationService _navigation, IUserService userService, IContentService contentService) : base(_navigation, userService)
        {
            this.userService = userService;
            this.contentService = contentService;

            // Back goes to the overview through CloseHistory, the same action as the OVERVIEW tab.
            BackCommand = ReactiveCommand.Create(CloseHistory);
            EditProfileCommand = ReactiveCommand.CreateFromTask(EditProfile);
            ShowFollowersCommmand = ReactiveCommand.CreateFromTask(ShowFollowers);
            ShowFollowingCommmand = ReactiveCommand.CreateFromTask(ShowFollowing);
            SearchCommand = ReactiveCommand.CreateFromTask(ShowSearch);
            PunchGoalCommand = ReactiveCommand.CreateFromTask(PunchGoalTapped);

            // The trend commands pass true as userCommand, while the call from reload passes
            // false. PerformanceTrends forwards the flag to the analytics event.
            Performance7DaysCommand = ReactiveCommand.Create(() => { PerformanceTrends(7, true); });
            Performance30DaysCommand = ReactiveCommand.Create(() => { PerformanceTrends(30, true); });
            Performance90DaysCommand = ReactiveCommand.Create(() => { PerformanceTrends(90, true); });
            DeleteWorkoutCommand = ReactiveCommand.CreateFromTask<int>(DeleteWorkout);

            FilterButtonCommand = ReactiveCommand.CreateFromTask(FilterButtonHit);
            FilterChipCommand = ReactiveCommand.Create<object>(RemoveFilter);
            TapWorkoutCommand = ReactiveCommand.Create<ResultEntry>(SelectResult);

            TrendsTabText = new List<string>() { "7-Days", "30-Days", "90-Days" };
            TrendsTabCommands = new List<ICommand>()
            {
                Performance7DaysCommand, Performance30DaysCommand, Performance90DaysCommand
            };
            // The ACTIVITY command's canExecute follows PunchesToday, so the history tab cannot be
            // opened until reload has written today's punch count.
            TabCommands = new List<ICommand>
            {
                ReactiveCommand.Create(CloseHistory),
                ReactiveCommand.Create(ShowHistory, this.WhenAnyValue(x => x.PunchesToday).Select(x => x != "-"))
            };

            Username = userService.Account.CurrentUser.DisplayName;

            ProfilePic = userService.Account.CurrentUser.ProfileImage;
            // Keeps ProfilePic in step with later image changes raised by the current user object.
            userService.Account.CurrentUser.ProfileImageChanged += (sender, args) =>
            {
                ProfilePic = args;
            };

            isPremium = userService.Account.WhenAnyValue(x => x.Premium).Select(x => x ? true : false)
                .ToProperty(this, nameof(IsPremium));

            // A tap on the Profile bottom button sets the static resultsChoice to null, so a
            // ProfileViewModel built after that starts on the overview.
            BottomButonHit += (object sender, string args) =>
            {
                if (args == "Profile")
                    resultsChoice = null;
            };

            // resultsChoice is static, so a value left by an earlier instance, such as "All" after
            // ShowHistory, makes this one open the activity tab. It rebuilds the history once
            // reload has loaded the lists.
            if (!String.IsNullOrEmpty(resultsChoice))
            {
                TopTab = 1;
                onHistoryLoaded = () => ShowHistory();
            }

            // Re-evaluated when ShowingResults changes, when ResultsDisplay is replaced, or when
            // its Count changes. Removing the last entry through DeleteWorkout therefore also
            // shows the empty state.
            showNoHistory = this.WhenAnyValue(x => x.ShowingResults, x => x.ResultsDisplay.Count)
                .Select(x => x.Item1 && (ResultsDisplay == null || ResultsDisplay.Count == 0))
                .ToProperty(this, nameof(ShowNoHistory));

            if (logoutListener == null)
            {
                // When the UserSelect page becomes current, resultsChoice is emptied, so the next
                // profile opens on the overview.
                logoutListener = GalnovikViewModelBase.CurrentPageChanged.Subscribe(x =>
                {
                    if (x == "UserSelect")
                    {
                        resultsChoice = string.Empty;
                    }
                });
            }

            FilterService.Clear();
            reload();
        }

        public override string Title
        {
            get
            {
                return "PROFILE";
            }
        }

        public override int NavbarTab
        {
            get
            {
                return 3;
            }
        }

        public override bool HasSettingsCog
        {
            get { return true; }
        }

        /// <summary>
        /// Starts the calendar, workout and profile requests before awaiting any of them, so they
        /// run together, then uses the results in the order workouts, calendar, profile. One try
        /// covers all three. A failure is logged, and every property after the failing step keeps
        /// its old value. Being async void, it cannot be awaited by its caller.
        /// </summary>
        private async void reload()
        {
            await UpdateUI();

            try
            {
                // Asks for the calendar from one year before today through one day past the
                // current UTC time. The dates come back as strings and are parsed further down.
                var sd = userService.WorkoutHistory.GetCalendar(DateTime.Today.AddYears(-1), DateTime.UtcNow.AddDays(1));
                var getWorkoutsTask = userService.WorkoutHistory.GetAllWorkouts(true);
                var userProfileTask = userService.WorkoutHistory.GetProfile(true, "");
                
                await UpdateUI();

                var workouts = await getWorkoutsTask;
                TrainerWorkoutResults = new List<WorkoutResult>(workouts.trainerResults);
                SparringSessionResults = new List<WorkoutResult>(workouts.sparringResults);
                QuickplayWorkoutResults = new List<WorkoutResult>(workouts.quickplayResults);
                BuildRestoreWorkoutResults = new List<WorkoutResult>(workouts.buildRestoreResults);
                FreestyleWorkoutResults = new List<WorkoutResult>(workouts.freestyleResults);
                // Called only after all five lists are set, because ShowHistory reads every one of
                // them.
                onHistoryLoaded?.Invoke();

                await UpdateUI();

                var stakDates = await sd;
                if (stakDates != null && stakDates.Count > 0)
                {
                    // DateTime.Parse throws on an entry it cannot read. That lands in the catch
                    // and leaves the profile fields below unset.
                    StreakDates = stakDates.Select(f => DateTime.Parse(f)).ToList();
                }

                await UpdateUI();

                userProfile = await userProfileTask;

                // A missing profile or metrics block gives 0 for both punch counts.
                PunchesDay = userProfile?.metrics?.punchesThrownToday ?? 0;
                PunchesWeek = userProfile?.metrics?.punchesThrownThisWeek ?? 0;
                Location = userProfile.userInfo.location;
                // Formats the join date as the abbreviated month, a period and the four-digit year
                // after the word Joined. Month names follow the current culture.
                JoinedDate = $"Joined {userProfile.userInfo.joinedDate.ToString("MMM. yyyy")}";
                // Pluralises by count: 1 gives "1 Week", 3 gives "3 Weeks" and 1200 gives "1,200
                // Weeks" under an English culture. Missing metrics give "0 Weeks".
                LongestWeeklyStreak =
                    userProfile.metrics == null
                    ? "0 Weeks"
                    : $"{userProfile.metrics.longestWeeklyStreak:n0} Week{(userProfile.metrics.longestWeeklyStreak == 1 ? string.Empty : "s")}";
                TotalPunchesEver = userProfile.metrics == null ? "0" : userProfile.metrics.totalPunchesThrown.ToString("N0");
                // Takes the first entry of mostPlayedGenres as the top genre. A null or empty list
                // gives "None".
                TopGenre = userProfile.mostPlayedGenres == null ? "None" : (userProfile.mostPlayedGenres.Count > 0 ? userProfile.mostPlayedGenres[0].name : "None");
                MatchWins = userProfile?.challenges?.totalWins?.ToString() ?? "0";
                // topTenLeaderboards is nullable, so ?. skips formatting and "0" is shown when it,
                // metrics or the profile is missing.
                LeaderboardTopTens = userProfile?.metrics?.topTenLeaderboards?.ToString("n0") ?? "0";

                // Redraws the stats for whichever window was last chosen, 7 by default, now that
                // userProfile is set. Passing false marks the analytics event as not started by
                // the user.
                PerformanceTrends(performanceTrendTab, false);

                // Uses the first top activity's workout type, turned into text by
                // ContentTypes.ToString with forceSingular false. A null or empty list gives
                // "None".
                TopActivity = userProfile.topActivities == null || !userProfile.topActivities.Any() ? "None" : ContentTypes.ToString(userProfile.topActivities[0].WorkoutType, forceSingular: false);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Last window shown, written at the end of PerformanceTrends. That method returns before
        /// reaching this point while no profile is loaded, so a window tapped before the profile
        /// arrives is not remembered, and reload shows the previous one.
        /// </summary>
        private int performanceTrendTab = 7;
        /// <summary>
        /// Three near-identical branches pick the 7, 30 or 90 day fields. Any other days value
        /// writes no metrics but is still stored in performanceTrendTab. Each branch has its own
        /// try, so a failure stops that branch's remaining metrics and skips its analytics event,
        /// while performanceTrendTab is still updated.
        /// </summary>
        private void PerformanceTrends(int days, bool userCommand)
        {
            if (userProfile == null)
                return;

            if (days == 7)
            {
                try
                {
                    CaloriesBurned = userProfile.metrics == null ? "0" : userProfile.metrics.caloriesBurnedSevenDays.ToString("n0");
                    // The diff text drops the sign with Math.Abs and the Change int keeps it: a
                    // change of -150 shows "150" with CaloriesBurnedChange at -150. Unlike the
                    // percentage metrics further down, this int holds the raw change, not just its
                    // sign.
                    CaloriesBurnedDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.caloriesBurnedSevenDaysChange).ToString("n0");
                    CaloriesBurnedChange = userProfile.metrics == null ? 0 : userProfile.metrics.caloriesBurnedSevenDaysChange;

                    ActivitiesCompleted = userProfile.metrics == null ? "0" : userProfile.metrics.activitiesCompletedSevenDays.ToString("n0");
                    ActivitiesCompletedDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.activitiesCompletedSevenDaysChange).ToString("n0");
                    ActivitiesCompletedChange = userProfile.metrics == null ? 0 : userProfile.metrics.activitiesCompletedSevenDaysChange;
                    
                    // Active time arrives as text, so its direction comes from a minus sign
                    // anywhere in the change text. "-12m" shows "12m" with ActiveTimeChange -1,
                    // "12m" gives 1, and exactly "0m" gives 0. With null metrics the diff is "0m",
                    // so the else branch, which reads metrics, is not reached.
                    ActiveTime = userProfile.metrics == null ? "0m" : userProfile.metrics.activeTimeSevenDays;
                    var activeTimeDiff = userProfile.metrics == null ? "0m" : userProfile.metrics.activeTimeSevenDaysChange.Replace("-", string.Empty);
                    ActiveTimeDiff = activeTimeDiff;
                    if (activeTimeDiff == "0m")
                    {
                        ActiveTimeChange = 0;
                    }
                    else
                    {
                        if (userProfile.metrics.activeTimeSevenDaysChange.Contains("-"))
                        {
                            ActiveTimeChange = -1;
                        }
                        else
                        {
                            ActiveTimeChange = 1;
                        }
                    }

                    TotalPunches = userProfile.metrics == null ? "0" : userProfile.metrics.totalPunchesSevenDays.ToString("n0");
                    // p0 multiplies by 100 and rounds to whole percent, so -0.237 shows as 24%
                    // (spacing follows the culture) and Math.Sign gives -1.
                    TotalPunchesDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.totalPunchesSevenDaysChangePercent).ToString("p0");
                    TotalPunchesChange = userProfile.metrics == null ? 0 : Math.Sign(userProfile.metrics.totalPunchesSevenDaysChangePercent);

                    // GoodHits is itself a fraction shown as a percent, so 0.81 shows as 81%.
                    GoodHits = userProfile.metrics == null ? "0" : userProfile.metrics.goodHitsSevenDaysPercent.ToString("p0");
                    GoodHitsDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.goodHitsSevenDaysChangePercent).ToString("p0");
                    GoodHitsChange = userProfile.metrics == null ? 0 : Math.Sign(userProfile.metrics.goodHitsSevenDaysChangePercent);

                    // n1 keeps one decimal place, so 12.34 shows "12.3".
                    AvgForce = userProfile.metrics == null ? "0" : userProfile.metrics.avgForceSevenDays.ToString("n1");
                    AvgForceDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.avgForceSevenDaysChangePercent).ToString("p0");
                    AvgForceChange = userProfile.metrics == null ? 0 : Math.Sign(userProfile.metrics.avgForceSevenDaysChangePercent);

                    // Velocity is multiplied by 2.237, formatted as a whole number and given the
                    // MPH label: 10 becomes 22.37 and shows "22 MPH". A null velocity counts as 0
                    // through GetValueOrDefault.
                    AvgVelocity = userProfile.metrics == null ? "0" : $"{(userProfile.metrics.avgVelocitySevenDays.GetValueOrDefault() * 2.237f):n0} MPH";
                    AvgVelocityDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.avgVelocitySevenDaysChangePercent.GetValueOrDefault()).ToString("p0");
                    AvgVelocityChange = userProfile.metrics == null ? 0 : Math.Sign(userProfile.metrics.avgVelocitySevenDaysChangePercent.GetValueOrDefault());

                    // Reports which window was drawn and whether a user tap caused it.
                    AnalyticsClient.CheckedPerformanceTab("7-days", userCommand);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, ex.Message);
                }
            }
            else if (days == 30)
            {
                try
                {
                    // Same mapping as the 7-day branch, reading the ThirtyDays fields.
                    CaloriesBurned = userProfile.metrics == null ? "0" : userProfile.metrics.caloriesBurnedThirtyDays.ToString("n0");
                    CaloriesBurnedDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.caloriesBurnedThirtyDaysChange).ToString("n0");
                    CaloriesBurnedChange = userProfile.metrics == null ? 0 : userProfile.metrics.caloriesBurnedThirtyDaysChange;

                    ActivitiesCompleted = userProfile.metrics == null ? "0" : userProfile.metrics.activitiesCompletedThirtyDays.ToString("n0");
                    ActivitiesCompletedDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.activitiesCompletedThirtyDaysChange).ToString("n0");
                    ActivitiesCompletedChange = userProfile.metrics == null ? 0 : userProfile.metrics.activitiesCompletedThirtyDaysChange;

                    ActiveTime = userProfile.metrics == null ? "0m" : userProfile.metrics.activeTimeThirtyDays;
                    var activeTimeDiff = userProfile.metrics == null ? "0m" : userProfile.metrics.activeTimeThirtyDaysChange.Replace("-", string.Empty);
                    ActiveTimeDiff = activeTimeDiff;
                    if (activeTimeDiff == "0m")
                    {
                        ActiveTimeChange = 0;
                    }
                    else
                    {
                        if (userProfile.metrics.activeTimeThirtyDaysChange.Contains("-"))
                        {
                            ActiveTimeChange = -1;
                        }
                        else
                        {
                            ActiveTimeChange = 1;
                        }
                    }

                    TotalPunches = userProfile.metrics == null ? "0" : userProfile.metrics.totalPunchesThirtyDays.ToString("n0");
                    TotalPunchesDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.totalPunchesThirtyDaysChangePercent).ToString("p0");
                    TotalPunchesChange = userProfile.metrics == null ? 0 : Math.Sign(userProfile.metrics.totalPunchesThirtyDaysChangePercent);

                    GoodHits = userProfile.metrics == null ? "0" : userProfile.metrics.goodHitsThirtyDaysPercent.ToString("p0");
                    GoodHitsDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.goodHitsThirtyDaysChangePercent).ToString("p0");
                    GoodHitsChange = userProfile.metrics == null ? 0 : Math.Sign(userProfile.metrics.goodHitsThirtyDaysChangePercent);

                    AvgForce = userProfile.metrics == null ? "0" : userProfile.metrics.avgForceThirtyDays.ToString("n1");
                    AvgForceDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.avgForceThirtyDaysChangePercent).ToString("p0");
                    AvgForceChange = userProfile.metrics == null ? 0 : Math.Sign(userProfile.metrics.avgForceThirtyDaysChangePercent);

                    AvgVelocity = userProfile.metrics == null ? "0" : $"{(userProfile.metrics.avgVelocityThirtyDays.GetValueOrDefault() * 2.237f):n0} MPH";
                    AvgVelocityDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.avgVelocityThirtyDaysChangePercent.GetValueOrDefault()).ToString("p0");
                    AvgVelocityChange = userProfile.metrics == null ? 0 : Math.Sign(userProfile.metrics.avgVelocityThirtyDaysChangePercent.GetValueOrDefault());

                    AnalyticsClient.CheckedPerformanceTab("30-days", userCommand);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, ex.Message);
                }
            }
            else if (days == 90)
            {
                try
                {
                    // Same mapping again, reading the NinetyDays fields.
                    CaloriesBurned = userProfile.metrics == null ? "0" : userProfile.metrics.caloriesBurnedNinetyDays.ToString("n0");
                    CaloriesBurnedDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.caloriesBurnedNinetyDaysChange).ToString("n0");
                    CaloriesBurnedChange = userProfile.metrics == null ? 0 : userProfile.metrics.caloriesBurnedNinetyDaysChange;

                    ActivitiesCompleted = userProfile.metrics == null ? "0" : userProfile.metrics.activitiesCompletedNinetyDays.ToString("n0");
                    ActivitiesCompletedDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.activitiesCompletedNinetyDaysChange).ToString("n0");
                    ActivitiesCompletedChange = userProfile.metrics == null ? 0 : userProfile.metrics.activitiesCompletedNinetyDaysChange;

                    ActiveTime = userProfile.metrics == null ? "0m" : userProfile.metrics.activeTimeNinetyDays;
                    var activeTimeDiff = userProfile.metrics == null ? "0m" : userProfile.metrics.activeTimeNinetyDaysChange.Replace("-", string.Empty);
                    ActiveTimeDiff = activeTimeDiff;
                    if (activeTimeDiff == "0m")
                    {
                        ActiveTimeChange = 0;
                    }
                    else
                    {
                        if (userProfile.metrics.activeTimeNinetyDaysChange.Contains("-"))
                        {
                            ActiveTimeChange = -1;
                        }
                        else
                        {
                            ActiveTimeChange = 1;
                        }
                    }

                    TotalPunches = userProfile.metrics == null ? "0" : userProfile.metrics.totalPunchesNinetyDays.ToString("n0");
                    TotalPunchesDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.totalPunchesNinetyDaysChangePercent).ToString("p0");
                    TotalPunchesChange = userProfile.metrics == null ? 0 : Math.Sign(userProfile.metrics.totalPunchesNinetyDaysChangePercent);

                    GoodHits = userProfile.metrics == null ? "0" : userProfile.metrics.goodHitsNinetyDaysPercent.ToString("p0");
                    GoodHitsDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.goodHitsNinetyDaysChangePercent).ToString("p0");
                    GoodHitsChange = userProfile.metrics == null ? 0 : Math.Sign(userProfile.metrics.goodHitsNinetyDaysChangePercent);

                    AvgForce = userProfile.metrics == null ? "0" : userProfile.metrics.avgForceNinetyDays.ToString("n1");
                    AvgForceDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.avgForceNinetyDaysChangePercent).ToString("p0");
                    AvgForceChange = userProfile.metrics == null ? 0 : Math.Sign(userProfile.metrics.avgForceNinetyDaysChangePercent);

                    AvgVelocity = userProfile.metrics == null ? "0" : $"{(userProfile.metrics.avgVelocityNinetyDays.GetValueOrDefault() * 2.237f):n0} MPH";
                    AvgVelocityDiff = userProfile.metrics == null ? "0" : Math.Abs(userProfile.metrics.avgVelocityNinetyDaysChangePercent.GetValueOrDefault()).ToString("p0");
                    AvgVelocityChange = userProfile.metrics == null ? 0 : Math.Sign(userProfile.metrics.avgVelocityNinetyDaysChangePercent.GetValueOrDefault());

                    AnalyticsClient.CheckedPerformanceTab("90-days", userCommand);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, ex.Message);
                }
            }
            performanceTrendTab = days;
        }

        /// <summary>
        /// async void override, so its work continues after the framework call returns. The version
        /// taken first lets the subscription steps below tell whether OnNavigatedFrom ran during
        /// the awaits. clearList goes back to true on each visit. The punch goals are re-raised
        /// because their getters read preferences directly and have no setter to notify.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            int version;
            lock (subscriptionLock)
            {
                version = ++navigationVersion;
            }
            await UpdateUI();

            if (userService.Account != null)
            {
                // This local profile is requested with false as the first argument and only feeds
                // Location. The userProfile field used by the stats stays as reload set it.
                var userProfile = await userService.WorkoutHistory.GetProfile(false, "");
                if (userProfile !=null && userProfile.userInfo !=null)
                {
                    Location = userProfile.userInfo.location;
                }
            }
            
            Username = userService.Account.CurrentUser.DisplayName;
            clearList = true;
            ContentSelection.Clear();
            this.RaisePropertyChanged(nameof(DailyPunchGoal));
            this.RaisePropertyChanged(nameof(WeeklyPunchGoal));
            // The counts are the sizes of the returned followed-by and following lists, which the
            // followers commands later report to analytics.
            var followCount = await userService.Account.GetUserFollowingFollowedBy();
            Followers = followCount.FollowedBy.Count;
            Following = followCount.Following.Count;

            // Empties the static ViewingPastResult on EndScreenViewModel each time this page is
            // shown.
            EndScreenViewModel.ViewingPastResult = string.Empty;

            // Runs on a thread pool thread. It restores the saved sort choice for the Base workout
            // type, falling back to DatePlayedFilter when SortingMethod is still null after
            // parsing, then applies filters and sort once before subscribing.
            await Task.Run(() =>
            {
                SortingService.TryParseSortingMethod(userService.Preferences.GetSortingOption(ContentTypes.WorkoutTypes.Base));
                if (SortingService.SortingMethod == null)
                    SortingService.SortingMethod = SortingService.DatePlayedFilter;
                CurrentSortingMethod = (int)SortingService.SortingMethod.SortFunction;
                UpdateFilters(null, null);
                // Subscribed again on every visit still shown. The matching unsubscription in
                // OnNavigatedFrom keeps one handler per visit.
                lock (subscriptionLock)
                {
                    if (version == navigationVersion)
                    {
                        FilterService.OnFiltersChanged += UpdateFilters;
                        SortingService.OnSortingChanged += UpdateFilters;
                    }
                }
            });
            // SetSortingOption writes each later sort change back to preferences, which the start
            // of this method reads on the next visit.
            if (version == navigationVersion)
                SortingService.OnSortingChanged += SetSortingOption;

            base.OnNavigatedTo(parameters);
        }

        /// <summary>
        /// Raising navigationVersion under the same lock as the check in OnNavigatedTo means a
        /// visit still awaiting will not add handlers after these removals. Removing a handler that
        /// was never added has no effect on a C# event. resultsChoice is kept only when
        /// SelectResult or SettingsHit set clearList to false, so a ProfileViewModel constructed
        /// afterwards starts on the activity tab.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);

            if (clearList)
            {
                resultsChoice = string.Empty;
            }

            lock (subscriptionLock)
            {
                navigationVersion++;
                FilterService.OnFiltersChanged -= UpdateFilters;
                SortingService.OnSortingChanged -= UpdateFilters;
            }
            SortingService.OnSortingChanged -= SetSortingOption;
        }

        public override void OnDisappearing()
        {
            base.OnDisappearing();
            // Dropping onHistoryLoaded keeps a reload still running from switching to the history
            // after the page has gone away.
            onHistoryLoaded = null;
        }

        /// <summary>
        /// True unless SelectResult or SettingsHit was the way out of the page. OnNavigatedFrom
        /// reads it and OnNavigatedTo resets it.
        /// </summary>
        private bool clearList = true;
        /// <summary>
        /// Switches to the overview and empties resultsChoice. The merged history and
        /// ResultsDisplay are kept, so a later ShowHistory reuses them without a new merge.
        /// </summary>
        private void CloseHistory()
        {
            lock (tabLock)
            {
                ShowingResults = false;
                TopTab = 0;
                resultsChoice = String.Empty;
            }
        }

        /// <summary>
        /// Builds the merged list only when ResultsDisplay is empty, and needs all five result
        /// lists from reload to be non-null. Each pass compares the current head of every list and
        /// appends the newest, so the result is newest-first only when every source list already
        /// is. For example, quickplay entries at 09:00 and 07:00 and a trainer entry at 08:00 give
        /// quickplay 09:00, trainer 08:00, quickplay 07:00.
        /// </summary>
        private void ShowHistory()
        {
            lock (tabLock)
            {
                if (ResultsDisplay == null || ResultsDisplay.Count == 0)
                {
                    var list = new List<ResultEntry>();

                    int qp = 0, tl = 0, spar = 0, br = 0, fs = 0;
                    // Each pass takes the newest head among the lists not yet used up. Ties keep
                    // the type checked first, because the comparison is strict; with no date that
                    // parses, the first list not used up is taken.
                    for (; qp < QuickplayWorkoutResults.Count || tl < TrainerWorkoutResults.Count || br < BuildRestoreWorkoutResults.Count || fs < FreestyleWorkoutResults.Count || spar < SparringSessionResults.Count;)
                    {
                        string chosenType = qp < quickplayWorkoutResults.Count ? "qp" : tl < trainerWorkoutResults.Count ? "tl" : spar < sparringSessionResults.Count ? "spar" : br < buildRestoreWorkoutResults.Count ? "br" : "fs";
                        var chosenDate = default(DateTime);
                        var tempDate = default(DateTime);
                        if (qp < quickplayWorkoutResults.Count)
                        {
                            // TryParse writes default(DateTime) on failure, so an unreadable
                            // completedAt cannot beat a readable one.
                            DateTime.TryParse(quickplayWorkoutResults[qp].completedAt, out tempDate);
                            if (tempDate > chosenDate)
                            {
                                chosenDate = tempDate;
                                chosenType = "qp";
                            }
                        }
                        if (tl < trainerWorkoutResults.Count)
                        {
                            DateTime.TryParse(trainerWorkoutResults[tl].completedAt, out tempDate);
                            if (tempDate > chosenDate)
                            {
                                chosenDate = tempDate;
                                chosenType = "tl";
                            }
                        }
                        if (spar < sparringSessionResults.Count)
                        {
                            DateTime.TryParse(sparringSessionResults[spar].completedAt, out tempDate);
                            if (tempDate > chosenDate)
                            {
                                chosenDate = tempDate;
                                chosenType = "spar";
                            }
                        }
                        if (br < buildRestoreWorkoutResults.Count)
                        {
                            DateTime.TryParse(buildRestoreWorkoutResults[br].completedAt, out tempDate);
                            if (tempDate > chosenDate)
                            {
                                chosenDate = tempDate;
                                chosenType = "br";
                            }
                        }
                        if (fs < freestyleWorkoutResults.Count)
                        {
                            DateTime.TryParse(freestyleWorkoutResults[fs].completedAt, out tempDate);
                            if (tempDate > chosenDate)
                            {
                                chosenDate = tempDate;
                                chosenType = "fs";
                            }
                        }
                        // Appends a ResultEntry for the chosen head and advances only that list's
                        // index. Every entry is added once, and the loop ends when all five
                        // indexes reach their counts.
                        switch (chosenType)
                        {
                            case "qp":
                                {
                                    list.Add(new ResultEntry(QuickplayWorkoutResults[qp]));
                                    qp++;
                                    break;
                                }
                            case "tl":
                                {
                                    list.Add(new ResultEntry(TrainerWorkoutResults[tl]));
                                    tl++;
                                    break;
                                }
                            case "spar":
                                {
                                    list.Add(new ResultEntry(SparringSessionResults[spar]));
                                    spar++;
                                    break;
                                }
                            case "br":
                                {
                                    list.Add(new ResultEntry(BuildRestoreWorkoutResults[br]));
                                    br++;
                                    break;
                                }
                            case "fs":
                                {
                                    list.Add(new ResultEntry(FreestyleWorkoutResults[fs]));
                                    fs++;
                                    break;
                                }
                        }
                    }
                    // The new collection and combinedHistory are set later on the main thread,
                    // while ShowingResults, TopTab and resultsChoice below change at once.
                    // ShowNoHistory can therefore be true briefly before the list arrives.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        ResultsDisplay = new ObservableCollection<ResultEntry>(list);
                        combinedHistory = list;
                    });
                }
                ShowingResults = true;
                TopTab = 1;
                // "All" marks the history as open. The constructor of a later instance reads this
                // static value.
                resultsChoice = "All";
            }
        }
        /// <summary>
        /// Setting clearList to false keeps resultsChoice through the OnNavigatedFrom that follows.
        /// The current display and resultsChoice are handed to ResultEntry.SelectResult.
        /// </summary>
        private void SelectResult(ResultEntry refResult)
        {
            clearList = false;
            ResultEntry.SelectResult(refResult, ResultsDisplay, userService, this, resultsChoice);
        }

        /// <summary>
        /// Passes this view model to the edit page under the key ProfileViewModel. The last
        /// argument is true only on iOS.
        /// </summary>
        private async Task EditProfile()
        {
            var uri = "EditProfile";
            var navigationParams = new NavigationParameters
            {
                { "ProfileViewModel", this }
            };
            await NavigateAsync(uri, navigationParams, false, 5000, false, false, Device.RuntimePlatform == Device.iOS);
        }

        /// <summary>
        /// startTab is static on FollowersViewModel, so it is set before navigating: 0 here and 1
        /// in ShowFollowing. Analytics receives both counts as loaded by OnNavigatedTo.
        /// </summary>
        private async Task ShowFollowers()
        {
            FollowersViewModel.startTab = 0;
            AnalyticsClient.CheckedFollowerToggleTab("Followers", "Profile", Followers, Following);
            await NavigateAsync("Followers", animated: false);
        }

        private async Task ShowFollowing()
        {
            FollowersViewModel.startTab = 1;
            AnalyticsClient.CheckedFollowerToggleTab("Following", "Profile", Followers, Following);
            await NavigateAsync("Followers", animated: false);
        }
        /// <summary>
        /// Sets the static startSearched flag and opens the same Followers page as the two methods
        /// above.
        /// </summary>
        private async Task ShowSearch()
        {
            FollowersViewModel.startSearched = true;
            AnalyticsClient.TappedFindFighters();
            await NavigateAsync("Followers", animated: false);
        }

        /// <summary>
        /// Hands the current counts to the goal page. PunchesDay reads "-" as 0 when the profile
        /// has not loaded.
        /// </summary>
        private async Task PunchGoalTapped()
        {
            var uri = "SetDailyPunchGoal";
            var navigationParams = new NavigationParameters
            {
                { "dailyPunches", PunchesDay },
                { "weeklyPunches", PunchesWeek }
            };
            await NavigateAsync(uri, navigationParams, animated: false);
        }

        /// <summary>
        /// Keeps resultsChoice when leaving for settings, then defers to the base handler.
        /// </summary>
        protected override Task SettingsHit()
        {
            clearList = false;
            return base.SettingsHit();
        }

        /// <summary>
        /// Runs on the main thread because it shows an alert and edits ResultsDisplay. After the
        /// user confirms and the service call finishes, the first displayed entry with that id is
        /// removed from the display, from the merged history and from whichever source list holds
        /// its RefResult; List.Remove on the other four just returns false. An id missing from the
        /// current, possibly filtered, display changes nothing locally.
        /// </summary>
        private async Task DeleteWorkout(int workoutId)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var choice = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(string.Empty, "Are you sure you'd like to delete this workout?", "Yes", "No");

                if (choice)
                {
                    await userService.WorkoutHistory.WorkoutVisibility(workoutId);
                    var entries = ResultsDisplay.Where(x => x.WorkoutID == workoutId);
                    if (entries.Count() > 0)
                    {
                        var entry = entries.First();
                        ResultsDisplay.Remove(entry);
                        combinedHistory.Remove(entry);
                        TrainerWorkoutResults.Remove(entry.RefResult);
                        SparringSessionResults.Remove(entry.RefResult);
                        QuickplayWorkoutResults.Remove(entry.RefResult);
                        BuildRestoreWorkoutResults.Remove(entry.RefResult);
                        FreestyleWorkoutResults.Remove(entry.RefResult);
                    }
                }
            });
        }

        /// <summary>
        /// Persists the current sort function's name for the Base workout type on each sorting
        /// change. OnNavigatedTo parses it back on the next visit.
        /// </summary>
        private void SetSortingOption(object sender, EventArgs args)
        {
            userService.Preferences.SetSortingOption(ContentTypes.WorkoutTypes.Base, SortingService.SortingMethod.SortFunction.ToString());
        }

        /// <summary>
        /// Accepts either a content filter or a history filter and hands it to the matching
        /// FilterService overload. Any other object, including null, is ignored.
        /// </summary>
        public void RemoveFilter(object filter)
        {
            var rFilter = filter as ContentFilter<Content>;
            if (rFilter != null)
            {
                FilterService.RemoveFilter(rFilter);
                return;
            }

            var hFilter = filter as HistoryFilter<ResultEntry>;
            if (hFilter != null)
            {
                FilterService.RemoveFilter(hFilter);
                return;
            }
        }

        private List<object> activeFilters = new List<object>();
        /// <summary>
        /// Replaced by a new list on each UpdateFilters, so a binding is notified every time, even
        /// when the filters are the same.
        /// </summary>
        public List<object> ActiveFilters
        {
            get => activeFilters;
            set => this.RaiseAndSetIfChanged(ref activeFilters, value);
        }

        /// <summary>
        /// Handles filter and sort changes, and OnNavigatedTo also calls it directly. It starts
        /// from the unfiltered combinedHistory, uses it unchanged when FilterService returns null,
        /// sorts, and swaps in a new ResultsDisplay on the main thread. resultsChoice returns to
        /// "All" only while the history is shown.
        /// </summary>
        private async void UpdateFilters(object sender, EventArgs args)
        {
            ActiveFilters = new List<object>(FilterService.ActiveHistoryFilters);

            var filteredWorkouts = FilterService.GetWorkoutsFromFilters(combinedHistory);
            var workouts = filteredWorkouts == null ? combinedHistory : filteredWorkouts;

            workouts = SortingService.ApplySort(workouts).ToList();

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ResultsDisplay = new ObservableCollection<ResultEntry>(workouts);
                if (ShowingResults)
                {
                    resultsChoice = "All";
                }

            });
        }

        /// <summary>
        /// Static, so it outlives any one instance. ShowHistory and UpdateFilters set "All";
        /// CloseHistory, OnNavigatedFrom and the UserSelect listener set it empty; the Profile
        /// bottom button sets null. The constructor opens the activity tab when it is neither null
        /// nor empty.
        /// </summary>
        private static string resultsChoice = string.Empty;
        #endregion
    }
}
