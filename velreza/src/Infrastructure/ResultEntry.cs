/*
 * Turns stored workout results into bindable list rows and, when a row is tapped, copies that row
 * into static playback and selection state before opening an end-of-workout screen. A shared
 * view-model base class keeps a static stack of screen names alongside the navigation service's
 * own URI path. NavigateAsync pushes names onto that stack and chooses relative or absolute
 * navigation, while GoBack pops it through FindValidScreen to pick a back target. The base class
 * also holds static current-page state, published through an event and an observable, and
 * navigation blockers released by a timer or by AttemptNavigation. Smaller helpers parse
 * bar-separated location lines, load audio into a player (converting Vorbis to WAV on iOS), and
 * run a rating prompt that can file a support ticket.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Serilog;
using Xamarin.Forms;
using Prism.Navigation;
using Galnovik;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services.Gameplay;
using Galnovik.Services.User;
using Galnovik.Services.Content;
using static Galnovik.Services.Content.ContentTypes;
using velreza.Analytics;
using velreza.Utils;

namespace velreza.Infrastructure
{
	/// <summary>
	/// Bindable row for one past workout. Every setter raises PropertyChanged with its own property
	/// name through CallerMemberName, so a bound view refreshes on each assignment; during
	/// construction no handler is attached yet, and the null-conditional invoke simply does
	/// nothing.
	/// </summary>
	public class ResultEntry : INotifyPropertyChanged
	{
        WorkoutResult refResult;
        string dateCompleted;
        string mode;
        string playTime;
        int playSeconds;
        int punches;
        int punchesInSong;
        int difficulty;
        ImageSource imageSrc;
        string imageURL;
        string trackName;
        string trackArtist;
        string subtitle;
        string score;
        int scoreNum;
        float forceRating;
        float velocity;
        int streak;
        float ppm;
        bool isPersonalBest;
        string contentId;
        int workoutId;
        List<string> socialImages;
        WorkoutTypes workoutType;

        /// <summary>
        /// Which properties get filled depends on WorkoutType. Thumb results get only ID, time,
        /// difficulty, date and mode, leaving every stat at its default. Freestyle results get
        /// stats but no score or track data. Other types get everything.
        /// </summary>
        public ResultEntry(WorkoutResult result)
        {
            RefResult = result;
            WorkoutType = result.WorkoutType;
            WorkoutID = result.workoutId;
            PlayTime = TimeDisplay.SecondsToClockString(result.PlayTimeSeconds);
            PlaySeconds = result.PlayTimeSeconds;

            if (WorkoutType != WorkoutTypes.Thumb)
            {
                ForceRating = result.ForceRating;
                // The raw velocity is scaled by 2.237 before display; SelectResult later passes
                // this scaled value on, not the raw one.
                Velocity = result.Velocity * 2.237f;
                Streak = result.MaxCombo;
                // Freestyle counts every punch thrown, while other non-Thumb types count only
                // punches that hit.
                Punches = WorkoutType == WorkoutTypes.Freestyle ? result.PunchesThrown : result.PunchesHit;
                SocialImages = result.socialImages;
                var playTime = result.playTimeSeconds ?? 0;
                // Rate is thrown punches over play minutes, guarded against a zero or missing play
                // time. Example: 300 punches thrown in 150 seconds gives 150 / 60 = 2.5 minutes,
                // so PPM = 120.
                PPM = playTime == 0 ? 0 : (result.punchesThrown ?? 0) / (playTime / 60f);

                // Score, note total and personal-best flag are only meaningful for scored tracks,
                // so Freestyle leaves them at 0, null and false.
                if (WorkoutType != WorkoutTypes.Freestyle)
                {
                    PunchesInSong = result.PunchesTotal;
                    Score = result.Score.ToString("n0");
                    ScoreNum = result.Score;
                    IsPersonalBest = result.isPersonalBest;
                }
            }
            if (WorkoutType == WorkoutTypes.Freestyle)
            {
                // Freestyle rows use a bundled tile image instead of a remote image, and ImageURL,
                // ContentID and track text stay null.
                ImageSrc = ImageSource.FromFile(LBImage.Get("Profile.FSTile.png"));
            }
            else
            {
                ImageURL = result.imageUrl;
                // Assigning the URL string directly relies on the implicit string-to-ImageSource
                // conversion.
                ImageSrc = result.imageUrl;
                ContentID = result.contentId;
                TrackName = result.displayName;
                // Punchtrack rows show the artist name; every other non-Freestyle type shows the
                // trainer name in the same field.
                TrackArtist = WorkoutType == WorkoutTypes.Punchtrack ? result.artistName : result.trainerName;
            }
            var diff = result.difficulty;
            // A missing difficulty becomes 0 rather than null, because Difficulty is a plain int.
            Difficulty = diff == null ? 0 : diff.Value;

            // DateTime.Parse throws on a null or unparsable completedAt, which aborts the whole
            // row. The result is month/day/year without leading zeros.
            Date = DateTime.Parse(result.completedAt).ToString("M/d/yyyy");

            Mode = ContentTypes.ToString(WorkoutType, true);
        }
        public WorkoutResult RefResult
        {
            get => refResult;
            set { refResult = value; NotifyPropertyChanged(); }
        }
        public string Date
        {
            get => dateCompleted;
            set { dateCompleted = value; NotifyPropertyChanged(); }
        }
        public string Mode
        {
            get => mode;
            set { mode = value; NotifyPropertyChanged(); }
        }
        public string PlayTime
        {
            get => playTime;
            set { playTime = value; NotifyPropertyChanged(); }
        }
        public int PlaySeconds
        {
            get => playSeconds;
            set { playSeconds = value; NotifyPropertyChanged(); }
        }
        public int Punches
        {
            get => punches;
            set { punches = value; NotifyPropertyChanged(); }
        }
        public int PunchesInSong
        {
            get => punchesInSong;
            set { punchesInSong = value; NotifyPropertyChanged(); }
        }
        public int Difficulty
        {
            get => difficulty;
            set { difficulty = value; NotifyPropertyChanged(); }
        }
        public ImageSource ImageSrc
        {
            get => imageSrc;
            set { imageSrc = value; NotifyPropertyChanged(); }
        }
        public string ImageURL
        {
            get => imageURL;
            set { imageURL = value; NotifyPropertyChanged(); }
        }
        public string TrackName
        {
            get => trackName;
            set { trackName = value; NotifyPropertyChanged(); }
        }
        public string TrackArtist
        {
            get => trackArtist;
            set { trackArtist = value; NotifyPropertyChanged(); }
        }
        public string Subtitle
        {
            get => subtitle;
            set { subtitle = value; NotifyPropertyChanged(); }
        }
        public string Score
        {
            get => score;
            set { score = value; NotifyPropertyChanged(); }
        }
        public int ScoreNum
        {
            get => scoreNum;
            set { scoreNum = value; NotifyPropertyChanged(); }
        }
        public float ForceRating
        {
            get => forceRating;
            set { forceRating = value; NotifyPropertyChanged(); }
        }
        public float Velocity
        {
            get => velocity;
            set { velocity = value; NotifyPropertyChanged(); }
        }
        public int Streak
        {
            get => streak;
            set { streak = value; NotifyPropertyChanged(); }
        }
        public float PPM
        {
            get => ppm;
            set { ppm = value; NotifyPropertyChanged(); }
        }
        public bool IsPersonalBest
        {
            get => isPersonalBest;
            set { isPersonalBest = value; NotifyPropertyChanged(); }
        }
        public string ContentID
        {
            get => contentId;
            set { contentId = value; NotifyPropertyChanged(); }
        }
        public int WorkoutID
        {
            get => workoutId;
            set { workoutId = value; NotifyPropertyChanged(); }
        }
        public List<string> SocialImages
        {
            get => socialImages;
            set { socialImages = value; NotifyPropertyChanged(); }
        }
        public WorkoutTypes WorkoutType
        {
            get => workoutType;
            set { workoutType = value; NotifyPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// The default empty name is only used when called without CallerMemberName filling it,
		/// which tells listeners that all properties may have changed.
		/// </summary>
		public void NotifyPropertyChanged([CallerMemberName]string propertyName = "") =>
           PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// ItemTapped adapter. It casts the event args to get the tapped index and looks up that
        /// row. An invalid cast or an out-of-range index is caught and logged, so the tap is
        /// ignored.
        /// </summary>
        public static void SelectResult(object sender,
                                        EventArgs e,
                                        ObservableCollection<ResultEntry> ResultsDisplay,
                                        IUserService userService,
                                        GalnovikViewModelBase viewmodel,
                                        string resultsChoice)
        {
            try
            {
                ResultEntry.SelectResult(ResultsDisplay[((ItemTappedEventArgs)e).ItemIndex], ResultsDisplay, userService, viewmodel, resultsChoice);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Being async void, this method cannot be awaited. Its own try/catch is what logs failures
        /// from the state setup or from the awaited navigation.
        /// </summary>
        public static async void SelectResult(ResultEntry refResult,
                                              ObservableCollection<ResultEntry> ResultsDisplay,
                                              IUserService userService,
                                              GalnovikViewModelBase viewmodel,
                                              string resultsChoice)
        {
            try
            {
                // Thumb results only report the tap to analytics, with the score and stat slots
                // passed as null, and never open an end screen.
                if (refResult.WorkoutType == WorkoutTypes.Thumb)
                {
                    AnalyticsClient.PastWorkoutTapped(
                        ContentTypes.ToString(refResult.WorkoutType, false),
                        refResult.TrackName, 
                        refResult.TrackArtist, 
                        refResult.ContentID, 
                        refResult.WorkoutID, 
                        refResult.PlaySeconds, 
                        null, 
                        null, 
                        null, 
                        null, 
                        null);

                    return;
                }
                // The end screen's session result is rebuilt from the row. Both CurrentStreak and
                // BestStreak take the stored max combo, since a past result keeps only one streak
                // value.
                PlaybackService.currentResult = new SessionResult
                {
                    PunchCount = refResult.Punches,
                    CurrentStreak = refResult.Streak,
                    BestStreak = refResult.Streak,
                    Score = refResult.ScoreNum,
                    AverageForceRating = refResult.ForceRating,
                    Velocity = refResult.Velocity,
                    SongNoteCount = refResult.PunchesInSong,
                    PlaytimeSeconds = refResult.PlaySeconds,
                    PersonalBest = refResult.IsPersonalBest,
                    Difficulty = refResult.Difficulty,
                    SocialImages = refResult.SocialImages,
                    ResultId = refResult.WorkoutID
                };

                // The content selection is rebuilt from the row. The favourite flag is looked up
                // fresh from the user's preferences instead of being stored on the row.
                ContentSelection.HistorySong = new SongSelection
                {
                    Track = new Galnovik.Services.Content.Content
                    {
                        WorkoutType = refResult.WorkoutType,
                        Name = refResult.TrackName,
                        Artist = refResult.TrackArtist,
                        ImageURL = refResult.ImageURL,
                        Id = refResult.ContentID,
                        Favorite = userService.Preferences.CheckFavorite(refResult.WorkoutType, refResult.ContentID)
                    },
                    Difficulty = refResult.Difficulty
                };
                // All static state is written before NavigateAsync is called. resultsChoice is
                // kept so the opened screen can tell which results list the tap came from.
                PlaybackService.TappedPastResultType = resultsChoice;
                AnalyticsClient.PastWorkoutTapped(
                    ContentTypes.ToString(refResult.WorkoutType, false), 
                    refResult.TrackName, 
                    refResult.TrackArtist, 
                    refResult.ContentID, 
                    refResult.WorkoutID, 
                    refResult.PlaySeconds, 
                    refResult.ScoreNum, 
                    refResult.Streak, 
                    refResult.Punches, 
                    refResult.ForceRating, 
                    refResult.IsPersonalBest);

                PlaybackService.currentMatch = null;

                // Freestyle results open their own end screen variant. Passing true animates the
                // transition, and 5000 ms is the longest the caller waits for navigation to
                // finish.
                await viewmodel.NavigateAsync(
                    refResult.WorkoutType == WorkoutTypes.Freestyle ? "EndScreen_Freestyle" : "EndScreen",
                    null,
                    true,
                    5000);             
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }
    }

    /// <summary>
    /// Base for every view model. Instance state covers the navigation service, back command and
    /// blockers. Static state covers the current page, its name and the shared screen-name stack
    /// used to decide back navigation.
    /// </summary>
    public abstract class GalnovikViewModelBase : ReactiveUI.ReactiveObject, Prism.Navigation.IInitialize, Prism.Navigation.INavigationAware, 
        Prism.Navigation.INavigatedAware, Prism.Navigation.IDestructible, System.ComponentModel.INotifyPropertyChanged, Prism.AppModel.IPageLifecycleAware 
    {
        protected Prism.Navigation.INavigationService NavigationService { get; private set; }
        /// <summary>
        /// Set in the constructor, so this is the most recently constructed view model, not
        /// necessarily the one on screen.
        /// </summary>
        public static GalnovikViewModelBase CurrentPage { get; private set; } = null;
        private static string currentPageName;
        private static System.Reactive.Subjects.Subject<string> currentPageChanged = new System.Reactive.Subjects.Subject<string>();
        public static System.IObservable<string> CurrentPageChanged => currentPageChanged;
        public static event System.EventHandler<System.Tuple<string, string>> CurrentPageChangeEvent;
        private static void OnCurrentPageChanged(string oldPage, string newPage) { CurrentPageChangeEvent?.Invoke(null, new System.Tuple<string, string>(oldPage, newPage)); }
        /// <summary>
        /// The setter raises CurrentPageChangeEvent with the old and new names before storing the
        /// new name, then pushes the new name to CurrentPageChanged subscribers.
        /// </summary>
        public static string CurrentPageName { get { return currentPageName; } private set { OnCurrentPageChanged(currentPageName, value); currentPageName = value; currentPageChanged.OnNext(value); }}

        /// <summary>
        /// Starts with "UserSelect" as its only entry. FindValidScreen never pops the last
        /// remaining entry, so that bottom entry persists unless NavigateAsync clears the stack.
        /// </summary>
        public static System.Collections.Generic.Stack<string> NavigationStack = new System.Collections.Generic.Stack<string>(new System.Collections.Generic.List<string>(new List<string> { "UserSelect" }));

        /// <summary>
        /// Screens that FindValidScreen passes over as back targets, apart from the per-screen
        /// exceptions in its switch.
        /// </summary>
        private List<string> ScreensToSkip = new List<string> { "Playback_Freestyle", "Playback_PunchTracks", "Playback_Thumboxer",
            "Playback_GO", "Playback_Video", "Playback_GO_Video", "DeviceSelect", "GOConnect", "FirmwareUpgrade", "GOFirmwareUpgrade",
            "DifficultySelect","MatchPreplay","Filters","EndScreen_Freestyle"
        };

        /// <summary>
        /// Screens that may appear in the navigation path only a limited number of times before
        /// navigating to them resets the stack.
        /// </summary>
        List<string> screenEntryLimits = new List<string> {"Home", "Workout", "Profile", "Followers",
            "ChallengesHub"
        };
        /// <summary>
        /// Navigating to any of these screens always becomes absolute navigation.
        /// </summary>
        List<string> screenEntryForceClears = new List<string> {"UserSelect", "Playback_Freestyle", "Playback_GO",
            "Playback_GO_Video", "Playback_PunchTracks", "Playback_Thumboxer", "Playback_Video"
        };

        /// <summary>
        /// Navigating away from any of these screens, read from the top of NavigationStack, always
        /// becomes absolute navigation.
        /// </summary>
        List<string> screenExitForceClears = new List<string> {"DeviceSelect","Questionnaire_DOB","Questionnaire_Experience",
            "Questionnaire_Gender","Questionnaire_Genre","Questionnaire_Goals","Questionnaire_Location","Questionnaire_Personalize",
            "Questionnaire_ProfileImage","Questionnaire_Status","Questionnaire_UsePlan","Questionnaire_Weight"
        };

        /// <summary>
        /// One pending navigation blocker: a one-shot timer and a callback that both lead to the
        /// same action. The called flag, checked under calledLock, ensures the action runs at most
        /// once.
        /// </summary>
        public class TimerOrLeave
        {
            public System.Threading.Timer timer;
            public System.Action onTimeOrLeave;
            public bool called;
            public System.Object calledLock = new System.Object(); // used to check if callback has been called already
        }

        List<TimerOrLeave> timerOrLeaves = new List<TimerOrLeave>();

        /// <summary>
        /// Throws on a null navigation service. Creating any instance also replaces the static
        /// CurrentPage.
        /// </summary>
        protected GalnovikViewModelBase(Prism.Navigation.INavigationService navigationService)
        {
            if (navigationService == null)
            {
                throw new System.ArgumentNullException(nameof(navigationService));
            }

            this.NavigationService = navigationService;            
            BackCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
            {
                await GoBack();
            });

            CurrentPage = this;
        }

        public ReactiveUI.ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> BackCommand { get; set; }

        /// <summary>
        /// Reads the last two segments of the navigation URI path. Example:
        /// "/Home/Profile/Followers" gives lastScreen "Followers" and previous "Profile".
        /// </summary>
        public virtual System.Threading.Tasks.Task GoBack(Prism.Navigation.INavigationParameters aNavigationParams = null)
        {// back button was hit            
            var currentPage = NavigationService.GetNavigationUriPath().Split('/');
            string lastScreen = currentPage[currentPage.Length - 1];
            string previous = null;
            try
            {
                // With fewer than two segments the index is out of range; the exception is
                // swallowed and previous stays null.
                previous = currentPage[currentPage.Length - 2];
            }
            catch { }

            var valid = FindValidScreen(lastScreen);
            Analytics.AnalyticsClient.BackHit(lastScreen, valid);
            // When the chosen screen is the one directly below in the URI path, a plain back
            // navigation is enough. Otherwise NavigateAsync goes to it, and an empty result means
            // no back navigation happens.
            if (valid == previous)
                return Device.InvokeOnMainThreadAsync(() => NavigationService.GoBackAsync(aNavigationParams));
            else if (valid != "")
                return NavigateAsync(valid, aNavigationParams);
            else
                return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Pops NavigationStack until its top is a screen worth returning to, leaving that screen
        /// on top and returning its name. It returns "" once only one entry is left.
        /// </summary>
        string FindValidScreen(string currentPage)
        {
            while (NavigationStack.Count > 1)
            {
                NavigationStack.Pop();
                var previous = NavigationStack.Peek();
                // Entries equal to the current page are popped over, so repeated pushes of the
                // same screen are skipped. Example: stack top-down [Preferences, MatchPreplay,
                // Home] from "Preferences" pops once; MatchPreplay is in ScreensToSkip, but the
                // Preferences case allows it, so it is returned.
                if (previous != currentPage)
                {
                    if (!ScreensToSkip.Contains(previous))
                    {
                        return previous;
                    }
                    else
                    {
                        // Per-screen exceptions that allow returning to an otherwise skipped
                        // screen. A skipped screen without a matching exception is popped, and the
                        // loop carries on downward.
                        switch (currentPage)
                        {
                            case "PremiumBlocker":
                            case "PublicProfile":
                            case "InDepthLeaderboard":
                            case "GOConnect":                            
                            case "Preferences":
                                var tempList = new List<string>()
                                {
                                    "DifficultySelect", "MatchPreplay"
                                };
                                if (tempList.Contains(previous))
                                {
                                    return previous;
                                }
                                break;
                            case "PersonalProgress":
                                tempList = new List<string>()
                                {
                                    "EndScreen_Freestyle"
                                };
                                if (tempList.Contains(previous))
                                {
                                    return previous;
                                }
                                break;
                            case "DifficultySelect":
                                tempList = new List<string>()
                                {
                                    "EndScreen_Freestyle"
                                };
                                if (tempList.Contains(previous))
                                {
                                    return previous;
                                }
                                break;
                            case "GOFirmwareUpgrade":
                                tempList = new List<string>()
                                {
                                    "GOConnect"
                                };
                                if (tempList.Contains(previous))
                                {
                                    return previous;
                                }
                                break;
                        }
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Keeps NavigationStack in step with the requested name, decides between relative and
        /// absolute navigation, and runs the navigation on the main thread. The returned task
        /// finishes when navigation completes or after timeout milliseconds, whichever comes first.
        /// </summary>
        public System.Threading.Tasks.Task NavigateAsync(string name, Prism.Navigation.INavigationParameters parameters = null, bool animated = false, int timeout = 5000, bool dontAddToNavStack = false, bool removePrevious = false, bool forceClear = false)
        {
            // Renames are plain substring replacements. On the GO device "Calibration" becomes
            // "Calibration_GO"; for the tutorial track "EndScreen_Freestyle" becomes
            // "EndScreenFirst_Freestyle".
            if (Galnovik.Api.Client.ApiClientBase.DeviceType == DeviceType.GO)
            {
                name = name.Replace("DeviceSelect", "GOConnect");
                name = name.Replace("Playback_Video", "Playback_GO_Video");
                name = name.Replace("Calibration", "Calibration_GO");
            }
            if (PlaybackService.isTutorialTrack)
            {
                name = name.Replace("EndScreen", "EndScreenFirst");
            }

            // The top entry is read before any push, so it names the screen being left. Peek
            // throws if the stack is empty.
            var current = NavigationStack.Peek();
            // Going to UserSelect empties the stack, so the pushed "UserSelect" becomes its only
            // entry.
            if (name == "UserSelect")
            {
                NavigationStack.Clear();
            }
            if (removePrevious)
            {
                NavigationStack.Pop();
            }
            if (!dontAddToNavStack)
            {
                NavigationStack.Push(name);            
            }

            int maxScreenRepeats = 2;
            // An absolute path makes Prism reset its own navigation stack. The reset is forced by
            // entering or leaving a listed screen, or by the caller passing forceClear.
            if ((screenEntryForceClears.Contains(name) || screenExitForceClears.Contains(current)) || forceClear)
            {
                name = "/" + name; // forces a clear on nav stack
            }
            else if (screenEntryLimits.Contains(name)) // limits number of times a screen gets placed in the stack
            {                
                // Counts text matches of the name in the whole URI path. Example: navigating to
                // "Home" with "/Home/Profile/Home/Workout/Home" already in the path gives 3, which
                // is more than 2, so the navigation becomes absolute.
                var screenCount = System.Text.RegularExpressions.Regex.Matches(NavigationService.GetNavigationUriPath(), name).Count;
                if (screenCount > maxScreenRepeats)
                {
                    name = "/" + name; // forces a clear on nav stack
                }
            }

            return Device.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    // some navigation are getting stuck....
                    // this will make sure that we move on and not lock the app
                    var navTask = NavigationService.NavigateAsync(name, parameters, true, animated);

                    var delayTask = System.Threading.Tasks.Task.Delay(timeout);
                    // WhenAny only stops waiting after the timeout. The navigation task is not
                    // cancelled and may still finish later.
                    await System.Threading.Tasks.Task.WhenAny(navTask, delayTask);
                    _ = navTask;
                }
                catch (System.ObjectDisposedException)
                {
                }
            });
        }

        /// <summary>
        /// Shared by all view models. While it is true, OnDeviceDisconnect shows no further alerts.
        /// </summary>
        public static bool Reconnecting = false;

        public SkiaSharp.SKColor GoodHitsFill => new SkiaSharp.SKColor(0x01, 0xAA, 0x1B);
        public SkiaSharp.SKColor ForceFill => new SkiaSharp.SKColor(0xBF, 0xAD, 0x83);
        public virtual bool HasSettingsCog => false;
        public bool PROD => Galnovik.Api.Client.ApiClientBase.PROD;
        public bool GO => Galnovik.Api.Client.ApiClientBase.DeviceType == DeviceType.GO;
        /// <summary>
        /// Empty unless the page shows the settings cog. Otherwise it gives a label for VR or GO
        /// devices and an empty string for the normal device.
        /// </summary>
        public string WorldString
        {
            get
            {
                if (!HasSettingsCog)
                {
                    return string.Empty;
                }
                switch (Galnovik.Api.Client.ApiClientBase.DeviceType)
                {
                    case DeviceType.Normal:
                        break;
                    case DeviceType.VR:
                        return "VR";
                    case DeviceType.GO:
                        return "Go";
                    default:
                        break;
                }
                return string.Empty;
            }
        }

        public string WorldHTML
        {
            get
            {
                if (!HasSettingsCog)
                {
                    return string.Empty;
                }
                // Example: GO device on an iOS phone gives "<p style=\"font-size:15px\"><i>Go</i>
                // </p>"; on other platforms it gives just "<i>Go</i> ".
                string result = "<i>" + WorldString + "</i> ";
                if (Device.RuntimePlatform == Device.iOS)
                {
                    result = string.Format("<p style=\"font-size:{0}px\">{1}</p>", Device.Idiom == TargetIdiom.Tablet ? 30 : 15, result);
                }
                return result;
            }
        }

        public virtual void Destroy()
        {
        }

        public virtual void Initialize(Prism.Navigation.INavigationParameters parameters)
        {
        }

        public virtual void OnNavigatedFrom(Prism.Navigation.INavigationParameters parameters)
        {
        }

        /// <summary>
        /// Reports the screen to analytics and publishes the page name, which is the view model
        /// type name with "ViewModel" removed.
        /// </summary>
        public virtual void OnNavigatedTo(Prism.Navigation.INavigationParameters parameters)
        {
            AnalyticsClient.TrackScreen(this.GetType().Name, parameters);
            string CurrentPageName = this.GetType().Name.Replace("ViewModel", string.Empty);
            // Track selection is named by layout. With the list layout, TrackSelectViewModel is
            // published as "ListTrackSelect", otherwise as "GridTrackSelect".
            if (this is ViewModels.TrackSelectViewModel tsViewModel)
            {
                CurrentPageName = (tsViewModel.userService.Preferences.UseListTrackSelectLayout ? "List" : "Grid") + CurrentPageName;
            }            
            GalnovikViewModelBase.CurrentPageName = CurrentPageName;
        }
        public virtual void OnAppearing()
        {
        }
        public virtual void OnDisappearing()
        {
        }

        private bool blockNavigation = false;
        /// <summary>
        /// Blocks navigation until the action runs. That happens either when the one-shot timer
        /// fires after 5000 ms (no repeat period) or when AttemptNavigation releases this blocker,
        /// whichever comes first.
        /// </summary>
        protected void SetBlockNavigation(System.Action action)
        {
            blockNavigation = true;
            var blocker = new TimerOrLeave();
            blocker.timer = new System.Threading.Timer((object _) => blocker.onTimeOrLeave?.Invoke(), null, 5000, System.Threading.Timeout.Infinite);
            blocker.onTimeOrLeave = () =>
            {
                // The lock and called flag stop the timer thread and AttemptNavigation from both
                // running the action. Disposing the timer stops any later tick.
                lock (blocker.calledLock)
                {
                    if (blocker.called)
                        return;
                    blocker.called = true;
                    blocker.timer?.Dispose();
                    action?.Invoke();
                }
            };

            timerOrLeaves.Add(blocker);
        }
        // returns whether to navigate
        protected virtual bool AttemptNavigation()
        {
            // A call that finds a pending blocker runs that blocker's action but still returns
            // false. Example with one pending blocker: the first call runs and removes it and
            // returns false; the next call finds the list empty, clears the flag and returns true.
            if (blockNavigation)
            {
                // A blocker whose 5 seconds have passed has run and no longer holds navigation.
                timerOrLeaves.RemoveAll(b => b.called);
                if (this.timerOrLeaves.Count == 0) blockNavigation = false;
                if (timerOrLeaves.Count > 0)
                {
                    // Only the oldest pending blocker is released on each call; its own called
                    // check prevents a second run if the timer already fired.
                    timerOrLeaves[0].onTimeOrLeave?.Invoke();
                    timerOrLeaves.RemoveAt(0);
                }
            }
            return !blockNavigation;
        }

        /// <summary>
        /// Shows one reconnect alert and then goes to the device screen, which NavigateAsync
        /// renames to the GO connect screen on GO devices. The static flag stops overlapping alerts
        /// from other view models.
        /// </summary>
        public virtual void OnDeviceDisconnect()
        {
            if (!Reconnecting)
            {
                Reconnecting = true;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Application.Current.MainPage.DisplayAlert("Galnovik Disconnected", "Try connecting again.", "Reconnect");
                    await this.NavigateAsync("DeviceSelect");
                });
            }
        }

        /// <summary>
        /// Posts the alert to the main thread and returns at once, without waiting for it to be
        /// dismissed.
        /// </summary>
        public virtual void InternetLost()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.DisplayAlert("No Internet", "", "Ok");
            });
        }

        /// <summary>
        /// Awaiting this gives a short pause in milliseconds, 20 by default, before the caller
        /// continues.
        /// </summary>
        public static System.Threading.Tasks.Task UpdateUI(int time = 20)
        {
            return System.Threading.Tasks.Task.Delay(time);
        }

        public virtual void Dispose()
        {

        }

    }
    /// <summary>
    /// City record read from one bar-separated text line.
    /// </summary>
    public struct ManualLocation
    {
        public string City, StateShort, StateFull, County, CityAlias;
        /// <summary>
        /// The fields are taken in order: city, state short, state full, county, alias. Example:
        /// "A|B|C|D|E" fills all five. Extra fields are ignored. Fewer than five fields throws
        /// inside the try, is logged, and gives null. A null line throws before the try.
        /// </summary>
        public static ManualLocation? FromBarDelineatedLine(string line)
        {
            string[] ary = line.Split('|');
            try
            {
                return new ManualLocation
                {
                    City = ary[0],
                    StateShort = ary[1],
                    StateFull = ary[2],
                    County = ary[3],
                    CityAlias = ary[4]
                };
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, ex.Message);
            }
            return null;
        }
    }
    /// <summary>
    /// Extension for loading audio into the simple audio player plugin from an Ogg Vorbis stream.
    /// </summary>
    public static class OGGtoWAVConverter
    {

        /// <summary>
        /// Runs on the thread pool so that decoding does not block the caller's thread.
        /// </summary>
        public static async Task PlatformLoad(this Plugin.SimpleAudioPlayer.ISimpleAudioPlayer player, System.IO.Stream OGG)
        {
            await Task.Run(() =>
            {
                // On iOS the Vorbis data is first decoded into an in-memory WAV stream. Decoding
                // errors in this branch are not caught here and reach the awaiting caller.
                if (Device.RuntimePlatform == "iOS")
                {
                    var ms = new MemoryStream();
                    using (var reader = new NAudio.Vorbis.VorbisWaveReader(OGG))
                    {
                        NAudio.Wave.WaveFileWriter.WriteWavFileToStream(ms, reader);
                    }
                    // The writer leaves the position at the end of the data, so it is reset to 0
                    // for the player to read from the start. The memory stream is handed to the
                    // player and not disposed here.
                    ms.Position = 0;
                    player.Load(ms);
                }
                else
                {
                    // Other platforms load the original stream directly, and any load failure is
                    // only logged.
                    try
                    {
                        player.Load(OGG);
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, ex.Message);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Rating prompt shared across platforms. Platform subclasses override PlatformRequestReview to
    /// show the native review request.
    /// </summary>
    public class SharedRatingService : Galnovik.Services.Interfaces.IRatingService
    {
        /// <summary>
        /// Async void, so callers cannot await it. All dialogs run on the main thread, and
        /// onEnjoying gets the Yes/No answer before either follow-up path starts.
        /// </summary>
        public async void RequestReview(string email, string fullname, int? headUnitSerial, Action<bool> onEnjoying)
        {
            await Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var result = await App.Current.MainPage.DisplayAlert("Enjoying Galnovik?", string.Empty, "Yes", "No");
                onEnjoying(result);
                if (result)
                {
                    AnalyticsClient.ReviewPromptChoice(true);
                    PlatformRequestReview();
                }
                else
                {
                    AnalyticsClient.ReviewPromptChoice(false);
                    // DisplayPromptAsync returns null when the cancel button is chosen, so the
                    // blank check below covers both cancelling and submitting empty text.
                    string query = await App.Current.MainPage.DisplayPromptAsync(string.Empty, "Please let us know how we can improve!", "Submit", "No Thanks");
                    if (!string.IsNullOrWhiteSpace(query))
                    {
                        // The support ticket carries the typed text as its comment and the given
                        // email and name as requester.
                        var ticket = new Galnovik.Services.ZendeskTicketWrapper()
                        {
                            ticket = new Galnovik.Services.ZendeskTicket()
                            {
                                comment = new Galnovik.Services.ZendeskComment()
                                {
                                    body = query
                                },
                                requester = new Galnovik.Services.ZendeskRequester()
                                {
                                    email = email,
                                    name = fullname
                                }
                            }
                        };
                        // The serial custom field is attached only when a serial value was passed
                        // in; otherwise the ticket has no custom fields.
                        if (headUnitSerial != null)
                        {
                            ticket.ticket.custom_fields = new List<Galnovik.Services.ZendeskCustomField>()
                            {
                                new Galnovik.Services.ZendeskCustomField(Galnovik.Services.ZendeskCustomField.FieldIds.GalnovikVersion_HardwareSerial, headUnitSerial)
                            };
                        }
                        // The thank-you alert follows the CreateTicket call without waiting on any
                        // result from it.
                        Galnovik.Services.ZendeskService.CreateTicket(ticket);
                        await App.Current.MainPage.DisplayAlert(string.Empty, "Thanks for the feedback!", "OK");
                    }
                }
            });
        }

        /// <summary>
        /// No-op in this base class, so a "Yes" answer does nothing beyond analytics unless a
        /// subclass overrides it.
        /// </summary>
        protected virtual void PlatformRequestReview() { }
    }
}
