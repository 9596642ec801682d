/*
 * Lists the workouts for the mode held in PlaybackService.gameType, applies the shared
 * FilterService and SortingService, and shows results in pages of 25. On each arrival a background
 * task loads the content, restores the saved sort for that mode and runs UpdateFilters once. It
 * then subscribes UpdateFilters to filter and sort changes, and leaving the page unsubscribes it.
 * Workouts holds only the visible page, while fullFilteredWorkouts keeps the whole filtered,
 * sorted list that LoadMoreWorkouts draws from. Commands open the Filters page, toggle favourites,
 * remove filter chips and open DifficultySelect for a chosen workout.
 */
using velreza.Analytics;
using velreza.Infrastructure;
using velreza.ViewModels;
using Galnovik;
using Galnovik.Services.Content;
using Galnovik.Services.User;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using static Galnovik.Services.Content.ContentTypes;
using System.Windows.Input;

namespace velreza.ViewModels
{
    public class WorkoutSelectViewModel : TopBarViewModelBase
    {
        private readonly IContentService contentService;
        private readonly IUserService userService;
        private List<Content> filteredWorkouts;
        private List<Content> unmodifiedWorkoutList;
        /// <summary>
        /// Page size used both for the first fill in UpdateFilters and for each LoadMoreWorkouts
        /// step.
        /// </summary>
        private const int perLoadWorkoutCount = 25;
        private int currentSortingMethod;
        private bool filterButtonHit = false;
        private bool IsBusy;
        private bool selected = false;
        private List<Content> workouts = new List<Content>();
        private List<Content> fullFilteredWorkouts = new List<Content>();
        public string subtitle = "";
        private List<object> activeFilters = new List<object>();
        private readonly object filterButtonLock = new object();
        private object selectLock = new object();
        private readonly object subscriptionLock = new object();
        /// <summary>
        /// Bumped under subscriptionLock on every arrival and departure. The load task only
        /// subscribes if the value is unchanged since it started, so a load that finishes after the
        /// user has left, or has come back again, does not attach handlers after OnNavigatedFrom or
        /// attach them twice.
        /// </summary>
        private int navigationVersion;
        public WorkoutSelectViewModel(INavigationService navigationService, IUserService userService, IContentService contentService) : base(navigationService)
        {
            this.contentService = contentService;
            this.userService = userService;

            FilterButtonCommand = ReactiveCommand.CreateFromTask(FilterButtonHit);
            SetFavoriteCommand = ReactiveCommand.Create<string>(FavoriteWorkout);
            FilterChipCommand = ReactiveCommand.Create<object>(RemoveFilter);
            SelectWorkoutCommand = ReactiveCommand.Create<Content>(SelectWorkout);

            LoadMoreCommand = new Xamarin.Forms.Command(LoadMoreWorkouts);

            // A new instance starts with no filters left over from earlier use of the shared
            // FilterService.
            FilterService.Clear();
        }


        public override string Title
        {
            get
            {
                if (PlaybackService.gameType == WorkoutTypes.Introduction)
                    return "GETTING STARTED";
                return "WORKOUT";
            }

        }

        public override bool HasBackButton => true;
        public override bool HasSettingsCog => true;

        public List<Content> Workouts => workouts;

        /// <summary>
        /// Each tile is one third of the main page height.
        /// </summary>
        public double TileHeight => Application.Current.MainPage.Height / 3;

        public ReactiveCommand<Unit, Unit> FilterButtonCommand { get; set; }
        public ReactiveCommand<string, Unit> SetFavoriteCommand { get; set; }
        public ReactiveCommand<Content, Unit> SelectWorkoutCommand { get; set; }
        public ReactiveCommand<object, Unit> FilterChipCommand { get; set; }
        public Xamarin.Forms.Command LoadMoreCommand { get; set; }

        public string NameProperty { get => ""; }
        public string DateProperty { get => ""; }
        public string ImageURL { get => ""; }

        public bool FavoritingEnabled => PlaybackService.gameType != WorkoutTypes.Introduction;

        public bool HasFilterButton => PlaybackService.gameType != WorkoutTypes.Introduction;

        public string Subtitle
        {
            get { return subtitle; }
            set { this.RaiseAndSetIfChanged(ref subtitle, value); }
        }

        public List<object> ActiveFilters
        {
            get { return activeFilters; }
            set { this.RaiseAndSetIfChanged(ref activeFilters, value); }
        }

        public int CurrentSortingMethod
        {
            get { return currentSortingMethod; }
            set { this.RaiseAndSetIfChanged(ref currentSortingMethod, value); }
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            // Re-enables the filter button on every arrival, including a return from the Filters
            // page.
            filterButtonHit = false;

            // Selections from a previous visit are dropped, so SelectWorkout starts with an empty
            // ContentSelection.
            ContentSelection.Clear();

            int version;
            lock (subscriptionLock)
            {
                version = ++navigationVersion;
            }

            Task.Run(async () =>
            {

                // A pending suggestion type replaces gameType once and is then cleared, so it
                // applies only to this arrival.
                if (PlaybackService.preSuggestionType != null)
                {
                    PlaybackService.gameType = (WorkoutTypes)PlaybackService.preSuggestionType;
                    PlaybackService.preSuggestionType = null;
                }

                var currentType = PlaybackService.gameType;

                Subtitle = ContentTypes.ToString(currentType);
                unmodifiedWorkoutList = await contentService.GetContent(currentType, false, Device.Idiom == TargetIdiom.Tablet);

                // Restores the sort saved for this mode; when nothing is saved or parsed,
                // SortingMethod stays null and NewestFilter is used.
                SortingService.TryParseSortingMethod(userService.Preferences.GetSortingOption(PlaybackService.gameType));

                if (SortingService.SortingMethod == null)
                {
                    SortingService.SortingMethod = SortingService.NewestFilter;
                }

                CurrentSortingMethod = (int)SortingService.SortingMethod.SortFunction;

                // Runs one filter and sort pass before subscribing, so the list is filled even if
                // no change event fires.
                UpdateFilters(null, null);
                lock (subscriptionLock)
                {
                    if (version == navigationVersion)
                    {
                        FilterService.OnFiltersChanged += UpdateFilters;
                        SortingService.OnSortingChanged += UpdateFilters;
                    }
                }
            });
            // Subscribed outside the task and the version check, so every sort change made while
            // this page is shown is saved to preferences.
            SortingService.OnSortingChanged += SetSortingOption;

        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);
            lock (subscriptionLock)
            {
                navigationVersion++;
                FilterService.OnFiltersChanged -= UpdateFilters;
                SortingService.OnSortingChanged -= UpdateFilters;
            }
            SortingService.OnSortingChanged -= SetSortingOption;
        }



        /// <summary>
        /// Treats filtering as off when there is no filtered list, when it holds as many items as
        /// the full list, or when it is empty.
        /// </summary>
        private bool FilterOff() =>
            FiltersViewModel.FilteredContent == null ||
            FiltersViewModel.FilteredContent.Count == unmodifiedWorkoutList.Count ||
            FiltersViewModel.FilteredContent.Count == 0;

        private async Task FilterButtonHit()
        {
            // Guards against a second tap opening Filters twice while the first navigation is
            // still pending.
            lock (filterButtonLock)
            {
                if (filterButtonHit)
                    return;

                filterButtonHit = true;

            }

            // Empties the visible list in place before leaving; OnNavigatedTo refills it on return
            // through UpdateFilters.
            Workouts.Clear();

            // The Filters page receives the full unfiltered list for this mode.
            var filterParams = new NavigationParameters
                {
                    { "workouts", unmodifiedWorkoutList }
                };

            await NavigateAsync("Filters", filterParams);

            lock (filterButtonLock)
            {
                filterButtonHit = false;

            }
        }

        private async void FavoriteWorkout(string workoutStoreId)
        {
            List<Content> contents = null;
            // Refetches the list for the current mode: BuildAndRestore and Sparring have their own
            // lists, and every other mode uses the LedTrainer list.
            switch (PlaybackService.gameType)
            {
                case WorkoutTypes.BuildAndRestore:
                    contents = await contentService.GetContent(WorkoutTypes.BuildAndRestore, false, Device.Idiom == TargetIdiom.Tablet).ConfigureAwait(false);
                    break;
                case WorkoutTypes.Sparring:
                    contents = await contentService.GetContent(WorkoutTypes.Sparring, false, Device.Idiom == TargetIdiom.Tablet).ConfigureAwait(false);
                    break;
                default:
                    contents = await contentService.GetContent(WorkoutTypes.LedTrainer, false, Device.Idiom == TargetIdiom.Tablet).ConfigureAwait(false);
                    break;
            }

            var track = contents.Find((track) =>
             {
                 return track.Id == workoutStoreId;
             });
            // Flips the flag on the fetched item, then saves the change to preferences and reports
            // it to analytics with difficulty 0.
            track.Favorite = !track.Favorite;

            if (track.Favorite)
                userService.Preferences.AddFavorite(track.WorkoutType, workoutStoreId);
            else
                userService.Preferences.RemoveFavorite(track.WorkoutType, workoutStoreId);
            AnalyticsClient.ContentStarred(ContentTypes.ToString(track.WorkoutType), new SongSelection { Track = track, Difficulty = 0 },
                track.Favorite, "WorkoutSelect");
        }

        public void RemoveFilter(object filter)
        {
            // A chip may hold a content filter or a history filter; each goes to the matching
            // FilterService overload, and any other object is ignored.
            var contentFilter = filter as ContentFilter<Content>;
            if (contentFilter != null)
            {
                FilterService.RemoveFilter(contentFilter);
                return;
            }

            var historyFilter = filter as HistoryFilter<ResultEntry>;
            if (historyFilter != null)
            {
                FilterService.RemoveFilter(historyFilter);
            }
        }

        private async void UpdateFilters(object sender, EventArgs args)
        {
            // A new list instance makes RaiseAndSetIfChanged raise a change for the chip bar.
            ActiveFilters = new List<object>(FilterService.ActiveContentFilters);

            filteredWorkouts = FilterService.GetContentFromFilters(unmodifiedWorkoutList);

            // When there is no filtered result, the full list is sorted instead.
            List<Content> newWorkouts = filteredWorkouts ?? unmodifiedWorkoutList;
            newWorkouts = SortingService.ApplySort(newWorkouts).ToList();

            // Rebuilds only when the sorted result differs from what is shown. For example, 60
            // matches store all 60 in fullFilteredWorkouts and show the first 25.
            if (!Workouts.SameList(newWorkouts))
            {
                fullFilteredWorkouts = newWorkouts;
                await MainThread.InvokeOnMainThreadAsync(() => {
                    // workouts has no setter, so the list is replaced on the main thread and the
                    // change is raised by name.
                    workouts = newWorkouts.Count > perLoadWorkoutCount ? newWorkouts.Take(perLoadWorkoutCount).ToList() : new List<Content>(newWorkouts);
                    this.RaisePropertyChanged("Workouts");
                });

            }
        }

        private async void LoadMoreWorkouts()
        {
            // IsBusy drops calls that arrive while a page is still being added.
            if (IsBusy)
                return;

            IsBusy = true;
            // Grows the visible page by 25 from the full list until both counts match: with 60
            // items it goes 25, 50, 60, and later calls do nothing.
            if (workouts.Count != fullFilteredWorkouts.Count)
            {
                await MainThread.InvokeOnMainThreadAsync(() => {
                    workouts = fullFilteredWorkouts.Take(workouts.Count + perLoadWorkoutCount).ToList();
                    this.RaisePropertyChanged("Workouts");
                });
            }
            IsBusy = false;
        }

        private async void SelectWorkout(Content refWorkout)
        {
            try
            {
                // Only one selection proceeds at a time; repeat taps return while navigation is in
                // progress.
                lock (selectLock)
                {
                    if (selected)
                        return;

                    selected = true;
                }

                // Records the chosen workout for the following pages, which are opened with
                // gamemode Playback_Video.
                ContentSelection.Add(new SongSelection { Track = refWorkout });

                var nav = "DifficultySelect";

                var navParams = new NavigationParameters
                {

                  { "gamemode", "Playback_Video" }
                };

                await NavigateAsync(nav, navParams);

                selected = false;

            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }

            // Also reset after an exception, so a failed navigation does not block later taps.
            selected = false;
        }
        private void SetSortingOption(object sender, EventArgs args)
        {
            // Stores the chosen sort function's name for each mode; OnNavigatedTo reads it back
            // through TryParseSortingMethod.
            userService.Preferences.SetSortingOption(PlaybackService.gameType, SortingService.SortingMethod.SortFunction.ToString());
        }

    }
}
