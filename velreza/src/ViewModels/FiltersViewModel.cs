/*
 * Runs a filter screen for either a list of workout history entries or a list of workout content,
 * depending on which navigation parameter arrives. OnNavigatedTo stores the passed list, restores
 * the saved filters from FilterService into the matching observable active-filter collection, sets
 * Title, and builds the grouped filter options. Title decides which option list ScreenFilterList
 * exposes and which header state is shown. Each change to an active-filter collection logs
 * analytics, recomputes the static FilteredContent or FilteredHistory, and refreshes the
 * apply-button label. SaveFilters either warns when nothing matches or writes the active filters
 * back into FilterService and navigates back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using Prism.Navigation;
using ReactiveUI;
using Xamarin.Forms;
using velreza.Analytics;
using velreza.Controls;
using velreza.Infrastructure;
using velreza.Views;
using Galnovik;
using Galnovik.Services.Content.ServerResponses;
using Galnovik.Services.Content;
using Galnovik.Services.User;
using system = System.Windows.Input;
using MediaManager;
using Xamarin.Essentials;
using Serilog;
using Xamarin.Forms.Xaml;
using velreza.Services;
using Galnovik.Services;
using System.Linq.Expressions;

namespace velreza.ViewModels 
{
    /// <summary>
    /// A Title of "PROFILE" puts the view model in history mode; any other Title means content
    /// mode. Several members branch on that exact string.
    /// </summary>
    public class FiltersViewModel : TopBarViewModelBase
    {
        IContentService contentService;
        IUserService userService;

        /// <summary>
        /// Backs HeaderState. It is recomputed only when Title changes, reading
        /// GalnovikViewModelBase.CurrentPageName at that moment.
        /// </summary>
        readonly ObservableAsPropertyHelper<FiltersStackLayout.HeaderStates> headerState;
        /// <summary>
        /// Backs ScreenFilterList, the option groups for whichever mode Title selects.
        /// </summary>
        readonly ObservableAsPropertyHelper<IEnumerable<object>> screenFilterList;
       
        // Public Fields
        public static List<Content> FilteredContent;
        /// <summary>
        /// These lists are static, so they are shared by every instance. The change handlers write
        /// them, and SetButtonText and SaveFilters read them. FilteredContent holds matching
        /// workouts and FilteredHistory holds matching history entries.
        /// </summary>
        public static List<ResultEntry> FilteredHistory;

        // Private Fields
        List<Content> workouts = new List<Content>();
        /// <summary>
        /// Source lists given through the "workouts" and "results" navigation parameters. Each one
        /// is replaced on navigation and read by the matching Get...FromFilters method.
        /// </summary>
        List<ResultEntry> history = new List<ResultEntry>();
        /// <summary>
        /// Backing fields for the bound label properties declared further down.
        /// </summary>
        string applyButtonText = string.Empty;
        string title = string.Empty;
        string subtitle = string.Empty;
        /// <summary>
        /// Option groups offered to the user. New lists are built in OnNavigatedTo and assigned
        /// through the properties, so ScreenFilterList is notified.
        /// </summary>
        List<FilterList<Galnovik.Services.Content.Content>> contentFilterList = new List<FilterList<Galnovik.Services.Content.Content>>();
        List<FilterList<ResultEntry>> resultFilterList = new List<FilterList<ResultEntry>>();

        /// <summary>
        /// ActiveContentFilters and ActiveResultFilters are plain snapshots, rebuilt from the live
        /// lists after every change. The lower-case fields behind ActiveContentFilterList and
        /// ActiveResultFilterList are the collections the user edits.
        /// </summary>
        ObservableCollection<ContentFilter<Content>> ActiveContentFilters = new ObservableCollection<ContentFilter<Content>>();
        ObservableCollection<ContentFilter<Content>> activeContentFilterList = new ObservableCollection<ContentFilter<Content>>();
        ObservableCollection<HistoryFilter<ResultEntry>> ActiveResultFilters = new ObservableCollection<HistoryFilter<ResultEntry>>();
        ObservableCollection<HistoryFilter<ResultEntry>> activeResultFilterList = new ObservableCollection<HistoryFilter<ResultEntry>>();

        // Constructor
        public FiltersViewModel(INavigationService navigationService, IContentService contentService, IUserService userService) : base(navigationService)
        {
            // Stored services. contentService supplies trainer and genre lists while the content
            // options are built.
            this.contentService = contentService;
            this.userService = userService;

            // SaveFilters returns a Task, so the command stays busy until the alert or the back
            // navigation finishes.
            this.FilterButtonCommand = ReactiveCommand.CreateFromTask(SaveFilters);
            this.ClearFiltersCommand = ReactiveCommand.Create(ClearFilters);

            // On the "Filters" page, Title "PROFILE" gives History and any other Title gives
            // Content. On any other page, "Profile" gives History and everything else gives
            // Content. For example, Title "PROFILE" while CurrentPageName is "Filters" yields
            // History.
            headerState = this.WhenAnyValue(x => x.Title).Select(x => GalnovikViewModelBase.CurrentPageName == "Filters" ? (x == "PROFILE" ? FiltersStackLayout.HeaderStates.History : FiltersStackLayout.HeaderStates.Content) : (GalnovikViewModelBase.CurrentPageName == "Profile" ? FiltersStackLayout.HeaderStates.History : FiltersStackLayout.HeaderStates.Content)).ToProperty(this, x => x.HeaderState);
            // CombineLatest emits once both WhenAnyValue streams have produced a value, which
            // happens immediately with the initial empty lists. After that it re-emits whenever
            // either list property is assigned. Title is read inside the selector, so it must be
            // set before the option list is assigned.
            screenFilterList = Observable.CombineLatest(this.WhenAnyValue(x => x.ResultFilterList), this.WhenAnyValue(x => x.ContentFilterList), (r, c) =>
            {
                // The cast to IEnumerable<object> lets both list types flow through one property
                // for the view.
                return Title == "PROFILE" ? (IEnumerable<object>)r : (IEnumerable<object>)c;
            }).ToProperty(this, x => x.ScreenFilterList);

            // Both fields get fresh collections copied from the still-empty snapshot fields, so
            // each starts empty.
            activeContentFilterList = new ObservableCollection<ContentFilter<Content>>(ActiveContentFilters);
            activeResultFilterList = new ObservableCollection<HistoryFilter<ResultEntry>>(ActiveResultFilters);

            // The handlers attach to these particular collection instances. Replacing a collection
            // through its property setter does not move the subscription.
            ActiveContentFilterList.CollectionChanged += ActiveContentFiltersChanged;
            ActiveResultFilterList.CollectionChanged += ActiveResultFiltersChanged;
        }

        // Public Properties
        public override bool HasBackButton => true;
        public FiltersStackLayout.HeaderStates HeaderState => headerState.Value;
        /// <summary>
        /// A computed property with no backing field. The change handlers raise PropertyChanged for
        /// it by hand.
        /// </summary>
        public bool IsClearButtonVisible => ActiveContentFilterList.Count > 0 || ActiveResultFilterList.Count > 0;
        /// <summary>
        /// Bound to the apply button and runs SaveFilters.
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> FilterButtonCommand { get; set; }
        /// <summary>
        /// Bound to the clear button and runs ClearFilters.
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ClearFiltersCommand { get; set; }

        /// <summary>
        /// Keeps a workout when, for every filter group that has an active filter, at least one
        /// filter in that group accepts it. Filters in the same group act as OR, and different
        /// groups act as AND. Example: with Beginner, Intermediate and 10 Min active, a workout
        /// with Intensity 1 and 600 seconds passes both groups and is kept; at 900 seconds the
        /// Length group stays false and it is dropped. With no active filters, every workout is
        /// kept.
        /// </summary>
        private List<Content> GetContentFromFilters()
        {
            List<Content> results = new List<Content>();

            try
            {
                for (int i = 0; i < workouts.Count; i++)
                {
                    // Built fresh for each workout. It maps each group seen so far to whether any
                    // of its filters has matched.
                    Dictionary<int, bool> groupCount = new Dictionary<int, bool>() { };

                    foreach (ContentFilter<Content> filter in ActiveContentFilterList)
                    {
                        // A filter with no FilterFunction is ignored completely and adds no group,
                        // so it cannot exclude anything.
                        if (filter.FilterFunction != null)
                        {
                            if (!groupCount.ContainsKey(filter.FilterGroup))
                            {
                                groupCount.Add(filter.FilterGroup, false);
                            }
                            else
                            {
                                // Once a group has matched, its remaining filters are skipped for
                                // this workout.
                                if (groupCount[filter.FilterGroup])
                                {
                                    continue;
                                }
                            }

                            if (filter.FilterFunction(workouts[i]))
                            {
                                groupCount[filter.FilterGroup] = true;
                            }
                        }
                    }

                    // A single group left false means no filter of that group accepted the
                    // workout.
                    if (!groupCount.ContainsValue(false))
                    {
                        results.Add(workouts[i]);
                    }
                }
            }
            catch (Exception e)
            {
                // When a filter throws, the error is logged and only the workouts collected before
                // the failure are returned.
                Log.Error(e, e.Message);
            }

            return results;
        }

        /// <summary>
        /// Uses the same group logic as GetContentFromFilters, applied to the history entries and
        /// the active history filters.
        /// </summary>
        private List<ResultEntry> GetResultsFromFilters()
        {
            List<ResultEntry> results = new List<ResultEntry>();

            try
            {
                for (int i = 0; i < history.Count; i++)
                {
                    // Each history entry gets its own map from group to matched.
                    Dictionary<int, bool> groupCount = new Dictionary<int, bool>() { };

                    foreach (HistoryFilter<ResultEntry> filter in ActiveResultFilterList)
                    {
                        // History filters without a function are skipped and create no group.
                        if (filter.FilterFunction != null)
                        {
                            if (!groupCount.ContainsKey(filter.FilterGroup))
                            {
                                groupCount.Add(filter.FilterGroup, false);
                            }
                            else
                            {
                                // This short-circuits further filters of a group that has already
                                // matched this entry.
                                if (groupCount[filter.FilterGroup])
                                {
                                    continue;
                                }
                            }

                            // A match marks the whole group as satisfied for this entry.
                            if (filter.FilterFunction(history[i]))
                            {
                                groupCount[filter.FilterGroup] = true;
                            }
                        }
                    }

                    // The entry is kept only when every group it saw matched. An empty map keeps
                    // it.
                    if (!groupCount.ContainsValue(false))
                    {
                        results.Add(history[i]);
                    }
                }
            }
            catch (Exception e)
            {
                // On an exception, the partial list built so far is returned.
                Log.Error(e, e.Message);
            }

            return results;
        }

        // Public Properties
        public string ApplyButtonText { get { return applyButtonText; } set { this.RaiseAndSetIfChanged(ref applyButtonText, value); } }
        /// <summary>
        /// Compared against "PROFILE" by headerState, ScreenFilterList, SetButtonText and
        /// SaveFilters.
        /// </summary>
        public string Title { get { return title; } set { this.RaiseAndSetIfChanged(ref title, value); } }
        /// <summary>
        /// Set in content mode and passed as the first argument of every analytics call in the
        /// change handlers.
        /// </summary>
        public string Subtitle { get { return subtitle; } set { this.RaiseAndSetIfChanged(ref subtitle, value); } }
        /// <summary>
        /// Holds the last value emitted by the CombineLatest pipeline set up in the constructor.
        /// </summary>
        public IEnumerable<object> ScreenFilterList => screenFilterList.Value;
        /// <summary>
        /// Replaced as a whole in OnNavigatedTo. Only assignment raises change notification, not
        /// edits to the list.
        /// </summary>
        public List<FilterList<Galnovik.Services.Content.Content>> ContentFilterList { get { return contentFilterList; } set { this.RaiseAndSetIfChanged(ref contentFilterList, value); } }
        public List<FilterList<ResultEntry>> ResultFilterList { get { return resultFilterList; } set { this.RaiseAndSetIfChanged(ref resultFilterList, value); } }
        /// <summary>
        /// Raising notification on replacement keeps bindings current. The CollectionChanged
        /// handlers stay on the collection created in the constructor.
        /// </summary>
        public ObservableCollection<ContentFilter<Galnovik.Services.Content.Content>> ActiveContentFilterList { get { return activeContentFilterList; } set { this.RaiseAndSetIfChanged(ref activeContentFilterList, value); } }
        public ObservableCollection<HistoryFilter<ResultEntry>> ActiveResultFilterList { get { return activeResultFilterList; } set { this.RaiseAndSetIfChanged(ref activeResultFilterList, value); } }
        /// <summary>
        /// Reads the static PlaybackService.gameType and returns true only for Soundboxer,
        /// Gunboxer, Relayboxer and Musicboxer.
        /// </summary>
        public bool HasCompletedBoxes
        {
            get
            {
                if (PlaybackService.gameType == ContentTypes.WorkoutTypes.Soundboxer ||
                    PlaybackService.gameType == ContentTypes.WorkoutTypes.Gunboxer ||
                    PlaybackService.gameType == ContentTypes.WorkoutTypes.Relayboxer ||
                    PlaybackService.gameType == ContentTypes.WorkoutTypes.Musicboxer)
                {
                    return true;
                }

                return false;
            }
        }

        // Public Methods
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            await GalnovikViewModelBase.UpdateUI(20);

            try
            {
                // A null parameter set does nothing at all, and base.OnNavigatedTo is not called.
                if (parameters != null)
                {
                    // "results" switches to history mode. It is processed before "workouts", and
                    // both keys may be present.
                    if (parameters.ContainsKey("results"))
                    {
                        // The cast throws if the value is not a List<ResultEntry>. The outer catch
                        // logs that.
                        history = (List<ResultEntry>)parameters["results"];
                        // Restores the history filters saved earlier in FilterService into the
                        // live collection.
                        await ActiveResultFilterList.AddRangeMainThread(FilterService.ActiveHistoryFilters, true);

                        // Passing null makes the switch on e?.Action match nothing, so no
                        // analytics are sent. FilteredHistory, IsClearButtonVisible and the label
                        // are still recomputed for the newly loaded history.
                        ActiveResultFiltersChanged(null, null);

                        // With an empty history the method returns here. Title and the options
                        // stay unset, any "workouts" parameter is ignored, and base.OnNavigatedTo
                        // is skipped.
                        if (history.Count == 0)
                        {
                            return;
                        }
                        // Set before SetButtonText and before ResultFilterList, so both the label
                        // and ScreenFilterList take the history branch.
                        Title = "PROFILE";
                        SetButtonText();

                        await GalnovikViewModelBase.UpdateUI(20);

                        List<FilterList<ResultEntry>> newFilterList = new List<FilterList<ResultEntry>>();

                        // One option per activity type, all in the Type group, so selecting
                        // several types matches any of them.
                        FilterList<ResultEntry> typeFilters = new FilterList<ResultEntry>()
                        {
                            Name = "Activity Type"
                        };
                        typeFilters.Filters.Add(new HistoryFilter<ResultEntry>(ContentTypes.ToString(ContentTypes.WorkoutTypes.Musicboxer, false), (int)HistoryFilter<ResultEntry>.FilterGroups.Type, (x) =>
                        {
                            return x.WorkoutType == ContentTypes.WorkoutTypes.Musicboxer;
                        }));
                        typeFilters.Filters.Add(new HistoryFilter<ResultEntry>(ContentTypes.ToString(ContentTypes.WorkoutTypes.Soundboxer, false), (int)HistoryFilter<ResultEntry>.FilterGroups.Type, (x) =>
                        {
                            return x.WorkoutType == ContentTypes.WorkoutTypes.Soundboxer;
                        }));
                        typeFilters.Filters.Add(new HistoryFilter<ResultEntry>(ContentTypes.ToString(ContentTypes.WorkoutTypes.Gunboxer, false), (int)HistoryFilter<ResultEntry>.FilterGroups.Type, (x) =>
                        {
                            return x.WorkoutType == ContentTypes.WorkoutTypes.Gunboxer;
                        }));
                        typeFilters.Filters.Add(new HistoryFilter<ResultEntry>(ContentTypes.ToString(ContentTypes.WorkoutTypes.Relayboxer, false), (int)HistoryFilter<ResultEntry>.FilterGroups.Type, (x) =>
                        {
                            return x.WorkoutType == ContentTypes.WorkoutTypes.Relayboxer;
                        }));
                        typeFilters.Filters.Add(new HistoryFilter<ResultEntry>(ContentTypes.ToString(ContentTypes.WorkoutTypes.Trailboxer, false), (int)HistoryFilter<ResultEntry>.FilterGroups.Type, (x) =>
                        {
                            return x.WorkoutType == ContentTypes.WorkoutTypes.Trailboxer;
                        }));
                        newFilterList.Add(typeFilters);

                        FilterList<ResultEntry> difficultyFilters = new FilterList<ResultEntry>()
                        {
                            Name = "Difficulty"
                        };
                        // Difficulty options compare the stored level: 0 is Easy/Beginner, 1 is
                        // Medium/Intermediate and 2 is Hard/Advanced.
                        difficultyFilters.Filters.Add(new HistoryFilter<ResultEntry>("Easy/Beginner", (int)HistoryFilter<ResultEntry>.FilterGroups.Difficulty, (x) =>
                        {
                            return x.Difficulty == 0;
                        }));
                        difficultyFilters.Filters.Add(new HistoryFilter<ResultEntry>("Medium/Intermediate", (int)HistoryFilter<ResultEntry>.FilterGroups.Difficulty, (x) =>
                        {
                            return x.Difficulty == 1;
                        }));
                        difficultyFilters.Filters.Add(new HistoryFilter<ResultEntry>("Hard/Advanced", (int)HistoryFilter<ResultEntry>.FilterGroups.Difficulty, (x) =>
                        {
                            return x.Difficulty == 2;
                        }));

                        // The Expert option, level 3, is added only when PROD is false.
                        if (!PROD)
                        {
                            difficultyFilters.Filters.Add(new HistoryFilter<ResultEntry>("Expert", (int)HistoryFilter<ResultEntry>.FilterGroups.Difficulty, (x) =>
                            {
                                return x.Difficulty == 3;
                            }));
                        }

                        newFilterList.Add(difficultyFilters);

                        FilterList<ResultEntry> lengthFilters = new FilterList<ResultEntry>()
                        {
                            Name = "Length"
                        };
                        // Length buckets over PlaySeconds include their upper bound. For example,
                        // 180 seconds falls in "2-3 Min" and 181 falls in "3-4 Min". The "5-7 Min"
                        // bucket reaches 450 seconds, so "10 Min" covers 451 to 750.
                        lengthFilters.Filters.Add(new HistoryFilter<ResultEntry>("<2 Min", (int)HistoryFilter<ResultEntry>.FilterGroups.Length, (x) =>
                        {
                            return x.PlaySeconds <= 120;
                        }));
                        lengthFilters.Filters.Add(new HistoryFilter<ResultEntry>("2-3 Min", (int)HistoryFilter<ResultEntry>.FilterGroups.Length, (x) =>
                        {
                            return x.PlaySeconds > 120 && x.PlaySeconds <= 180;
                        }));
                        lengthFilters.Filters.Add(new HistoryFilter<ResultEntry>("3-4 Min", (int)HistoryFilter<ResultEntry>.FilterGroups.Length, (x) =>
                        {
                            return x.PlaySeconds > 180 && x.PlaySeconds <= 240;
                        }));
                        lengthFilters.Filters.Add(new HistoryFilter<ResultEntry>("4-5 Min", (int)HistoryFilter<ResultEntry>.FilterGroups.Length, (x) =>
                        {
                            return x.PlaySeconds > 240 && x.PlaySeconds <= 300;
                        }));
                        lengthFilters.Filters.Add(new HistoryFilter<ResultEntry>("5-7 Min", (int)HistoryFilter<ResultEntry>.FilterGroups.Length, (x) =>
                        {
                            return x.PlaySeconds > 300 && x.PlaySeconds <= 450;
                        }));
                        lengthFilters.Filters.Add(new HistoryFilter<ResultEntry>("10 Min", (int)HistoryFilter<ResultEntry>.FilterGroups.Length, (x) =>
                        {
                            return x.PlaySeconds > 450 && x.PlaySeconds <= 750;
                        }));
                        lengthFilters.Filters.Add(new HistoryFilter<ResultEntry>("15 Min", (int)HistoryFilter<ResultEntry>.FilterGroups.Length, (x) =>
                        {
                            return x.PlaySeconds > 750 && x.PlaySeconds <= 1050;
                        }));
                        lengthFilters.Filters.Add(new HistoryFilter<ResultEntry>("20 Min", (int)HistoryFilter<ResultEntry>.FilterGroups.Length, (x) =>
                        {
                            return x.PlaySeconds > 1050 && x.PlaySeconds <= 1500;
                        }));
                        lengthFilters.Filters.Add(new HistoryFilter<ResultEntry>("30 Min", (int)HistoryFilter<ResultEntry>.FilterGroups.Length, (x) =>
                        {
                            return x.PlaySeconds > 1500 && x.PlaySeconds <= 2250;
                        }));
                        lengthFilters.Filters.Add(new HistoryFilter<ResultEntry>("45 Min", (int)HistoryFilter<ResultEntry>.FilterGroups.Length, (x) =>
                        {
                            return x.PlaySeconds > 2250;
                        }));
                        newFilterList.Add(lengthFilters);

                        // Assigning the new list makes ScreenFilterList re-emit, now with the
                        // history options since Title is "PROFILE".
                        ResultFilterList = newFilterList;
                    }

                    // The content branch, handled like the history branch but with content
                    // filters.
                    if (parameters.ContainsKey("workouts"))
                    {
                        workouts = (List<Content>)parameters["workouts"];
                        // Restores the content filters saved earlier in FilterService.
                        await ActiveContentFilterList.AddRangeMainThread(FilterService.ActiveContentFilters, true);

                        // A direct call with null skips analytics and recomputes FilteredContent
                        // and the label.
                        ActiveContentFiltersChanged(null, null);

                        // No workouts means no title, options or Thumboxer filter, and
                        // base.OnNavigatedTo is not called.
                        if (workouts.Count == 0)
                        {
                            return;
                        }

                        // The first workout's type decides which option groups are built for the
                        // whole list.
                        ContentTypes.WorkoutTypes gamemode = workouts[0].WorkoutType;

                        Title = workouts[0].PageTitle;
                        // Shows "THUMBOXER" when the global game type is Thumboxer, otherwise the
                        // first workout's type name. This value labels later analytics events.
                        Subtitle = PlaybackService.gameType == ContentTypes.WorkoutTypes.Thumboxer ? "THUMBOXER" : ContentTypes.ToString(gamemode, false);

                        SetButtonText();

                        await GalnovikViewModelBase.UpdateUI(20);

                        List<FilterList<Content>> newFilterList = new List<FilterList<Content>>();

                        // Difficulty options for these three types compare Intensity against 0, 1
                        // and 2.
                        if (gamemode == ContentTypes.WorkoutTypes.Soundboxer ||
                        gamemode == ContentTypes.WorkoutTypes.Gunboxer ||
                        gamemode == ContentTypes.WorkoutTypes.Relayboxer)
                        {
                            FilterList<Content> difficultyFilters = new FilterList<Content>()
                            {
                                Name = "Difficulty"
                            };
                            difficultyFilters.Filters.Add(new ContentFilter<Content>("Beginner", (int)ContentFilter<Content>.FilterGroups.Difficulty, (x) =>
                            {
                                return x.Intensity == 0;
                            }));
                            difficultyFilters.Filters.Add(new ContentFilter<Content>("Intermediate", (int)ContentFilter<Content>.FilterGroups.Difficulty, (x) =>
                            {
                                return x.Intensity == 1;
                            }));
                            difficultyFilters.Filters.Add(new ContentFilter<Content>("Advanced", (int)ContentFilter<Content>.FilterGroups.Difficulty, (x) =>
                            {
                                return x.Intensity == 2;
                            }));
                            newFilterList.Add(difficultyFilters);
                        }

                        // Long-form buckets for the same three types. "5 Min" covers everything up
                        // to 450 seconds, so a 600-second workout lands in "10 Min".
                        if (gamemode == ContentTypes.WorkoutTypes.Soundboxer ||
                        gamemode == ContentTypes.WorkoutTypes.Gunboxer ||
                        gamemode == ContentTypes.WorkoutTypes.Relayboxer)
                        {
                            FilterList<Content> lengthFilters = new FilterList<Content>()
                            {
                                Name = "Length"
                            };
                            lengthFilters.Filters.Add(new ContentFilter<Content>("5 Min", (int)ContentFilter<Content>.FilterGroups.Length, (x) =>
                            {
                                return x.LengthSeconds <= 450;
                            }));
                            lengthFilters.Filters.Add(new ContentFilter<Content>("10 Min", (int)ContentFilter<Content>.FilterGroups.Length, (x) =>
                            {
                                return x.LengthSeconds > 450 && x.LengthSeconds <= 750;
                            }));
                            lengthFilters.Filters.Add(new ContentFilter<Content>("15 Min", (int)ContentFilter<Content>.FilterGroups.Length, (x) =>
                            {
                                return x.LengthSeconds > 750 && x.LengthSeconds <= 1050;
                            }));
                            lengthFilters.Filters.Add(new ContentFilter<Content>("20 Min", (int)ContentFilter<Content>.FilterGroups.Length, (x) =>
                            {
                                return x.LengthSeconds > 1050 && x.LengthSeconds <= 1500;
                            }));
                            lengthFilters.Filters.Add(new ContentFilter<Content>("30 Min", (int)ContentFilter<Content>.FilterGroups.Length, (x) =>
                            {
                                return x.LengthSeconds > 1500 && x.LengthSeconds <= 2250;
                            }));
                            lengthFilters.Filters.Add(new ContentFilter<Content>("45 Min", (int)ContentFilter<Content>.FilterGroups.Length, (x) =>
                            {
                                return x.LengthSeconds > 2250;
                            }));
                            newFilterList.Add(lengthFilters);
                        }
                        else if (gamemode == ContentTypes.WorkoutTypes.Musicboxer)
                        {
                            // Musicboxer gets short buckets, ending with everything over 300
                            // seconds.
                            FilterList<Content> lengthFilters = new FilterList<Content>
                            {
                                Name = "Length"
                            };
                            lengthFilters.Filters.Add(new ContentFilter<Content>("<2 Min", (int)ContentFilter<Content>.FilterGroups.Length, (x) =>
                            {
                                return x.LengthSeconds <= 120;
                            }));
                            lengthFilters.Filters.Add(new ContentFilter<Content>("2-3 Min", (int)ContentFilter<Content>.FilterGroups.Length, (x) =>
                            {
                                return x.LengthSeconds > 120 && x.LengthSeconds <= 180;
                            }));
                            lengthFilters.Filters.Add(new ContentFilter<Content>("3-4 Min", (int)ContentFilter<Content>.FilterGroups.Length, (x) =>
                            {
                                return x.LengthSeconds > 180 && x.LengthSeconds <= 240;
                            }));
                            lengthFilters.Filters.Add(new ContentFilter<Content>("4-5 Min", (int)ContentFilter<Content>.FilterGroups.Length, (x) =>
                            {
                                return x.LengthSeconds > 240 && x.LengthSeconds <= 300;
                            }));
                            lengthFilters.Filters.Add(new ContentFilter<Content>(">5 Min", (int)ContentFilter<Content>.FilterGroups.Length, (x) =>
                            {
                                return x.LengthSeconds > 300;
                            }));
                            newFilterList.Add(lengthFilters);
                        }

                        if (gamemode == ContentTypes.WorkoutTypes.Soundboxer ||
                            gamemode == ContentTypes.WorkoutTypes.Gunboxer ||
                            gamemode == ContentTypes.WorkoutTypes.Relayboxer)
                        {
                            // Trainers are fetched for this game type. One option is made per
                            // trainer.
                            List<Artist> artists = await contentService.GetTrainers(gamemode);

                            FilterList<Content> trainerFilters = new FilterList<Content>()
                            {
                                Name = "Trainer"
                            };

                            foreach (Artist trainer in artists)
                            {
                                // Each lambda captures its own trainer, because a foreach variable
                                // is fresh on every iteration. Each option therefore compares
                                // against its own id.
                                trainerFilters.Filters.Add(new ContentFilter<Content>(trainer.name, (int)ContentFilter<Content>.FilterGroups.Artist, (x) =>
                                {
                                    return x.ArtistID == trainer.id;
                                }));
                            }

                            // A group is added only when it has at least one option, so no empty
                            // heading appears.
                            if (trainerFilters.Filters.Count > 0)
                            {
                                newFilterList.Add(trainerFilters);
                            }
                        }

                        if (gamemode == ContentTypes.WorkoutTypes.Soundboxer ||
                            gamemode == ContentTypes.WorkoutTypes.Gunboxer ||
                            gamemode == ContentTypes.WorkoutTypes.Relayboxer ||
                            gamemode == ContentTypes.WorkoutTypes.Musicboxer)
                        {
                            // Genres for this type; each becomes an option in the Genre group.
                            List<string> genres = await contentService.GetGenres(gamemode);

                            FilterList<Content> genreFilters = new FilterList<Content>()
                            {
                                Name = "Genre"
                            };

                            foreach (string genre in genres)
                            {
                                genreFilters.Filters.Add(new ContentFilter<Content>(genre, (int)ContentFilter<Content>.FilterGroups.Genre, (x) =>
                                {
                                    // Workouts with null Genres never match a genre filter.
                                    return x.Genres != null && x.Genres.Contains(genre);
                                }));
                            }

                            if (genreFilters.Filters.Count > 0)
                            {
                                newFilterList.Add(genreFilters);
                            }
                        }

                        // In Thumboxer mode, FilterService.NonPremiumFilter is added to the active
                        // filters unless an active filter is already named "Basic". The test is by
                        // name, not by reference.
                        if (PlaybackService.gameType == ContentTypes.WorkoutTypes.Thumboxer)
                        {
                            bool needsToAdd = true;
                            foreach (ContentFilter<Content> filter in ActiveContentFilterList)
                            {
                                if (filter.Name == "Basic")
                                {
                                    needsToAdd = false;
                                    break;
                                }
                            }
                            if (needsToAdd)
                            {
                                // This Add raises CollectionChanged, so analytics fire and
                                // FilteredContent and the label are recomputed.
                                ActiveContentFilterList.Add(FilterService.NonPremiumFilter);
                            }
                        }

                        // Assigned last, after Title, so ScreenFilterList picks the content
                        // options.
                        ContentFilterList = newFilterList;
                    }

                    // Reached only when neither branch returned early.
                    base.OnNavigatedTo(parameters);
                }
            }
            catch (Exception e)
            {
                // The method is async void, so any exception thrown past an await is caught and
                // logged here instead of escaping.
                Log.Error(e, e.Message);
            }
        }


        // Private Methods
        private Task SaveFilters()
        {
            // The flag is true when the current mode's filtered list is empty, meaning nothing
            // matches.
            bool hasResults = false;

            if (Title == "PROFILE")
            {
                hasResults = FilteredHistory.Count == 0;
            }
            else
            {
                hasResults = FilteredContent.Count == 0;
            }

            // With nothing matching, only the alert is shown. The saved filters stay unchanged and
            // the screen stays open.
            if (hasResults)
                return MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await Application.Current.MainPage.DisplayAlert("No Results", "Use fewer filters to find more content!", "OK");
                });

            // Clearing first makes the saved set equal to exactly the active filters, so filters
            // removed here do not persist. Both lists are saved whichever mode is active.
            FilterService.Clear();
            foreach (ContentFilter<Content> filter in ActiveContentFilterList)
            {
                FilterService.AddFilter(filter);
            }
            foreach (HistoryFilter<ResultEntry> filter in ActiveResultFilterList)
            {
                FilterService.AddFilter(filter);
            }
            // Saving finishes by returning to the previous page.
            return NavigationService.GoBackAsync();
        }

        /// <summary>
        /// Clear raises a Reset event on each collection. Each handler then sends FiltersReset,
        /// recomputes its filtered list and updates the label.
        /// </summary>
        private void ClearFilters()
        {
            ActiveContentFilterList.Clear();
            ActiveResultFilterList.Clear();
        }

        /// <summary>
        /// Example: 12 workouts with 3 matching gives "Show 3 Workouts", all 12 matching gives
        /// "Show All Workouts", and 1 match gives "Show 1 Workout". Musicboxer content says "Song"
        /// instead of "Workout".
        /// </summary>
        private void SetButtonText()
        {
            try
            {
                if (Title == "PROFILE")
                {
                    // History mode always says "Workout". The plural "s" is dropped only when
                    // exactly one entry matches.
                    ApplyButtonText = "Show " + (FilteredHistory?.Count == history?.Count ? "All" : FilteredHistory?.Count.ToString()) + " Workout" + (FilteredHistory?.Count == 1 ? string.Empty : "s");
                }
                else
                {
                    // The noun depends on the first workout's type, matching how options were
                    // chosen in OnNavigatedTo.
                    ApplyButtonText = "Show " + (FilteredContent?.Count == workouts?.Count ? "All" : FilteredContent?.Count.ToString()) + " " + (workouts?.Count > 0 && workouts[0]?.WorkoutType == ContentTypes.WorkoutTypes.Musicboxer ? "Song" : "Workout") + (FilteredContent?.Count == 1 ? string.Empty : "s");
                }
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Add and Remove send one FilterApplied event per affected filter, with true for added and
        /// false for removed. Reset sends FiltersReset. Other actions, and the null call from
        /// OnNavigatedTo, send nothing but still recompute.
        /// </summary>
        private void ActiveContentFiltersChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e?.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // The item cast assumes only ContentFilter<Content> entries are ever added.
                    foreach (ContentFilter<Content> filter in e.NewItems)
                    {
                        // The group number is cast back to the content filter group enum so its
                        // name can be reported.
                        AnalyticsClient.FilterApplied(Subtitle, filter.Name, ((ContentFilter<Content>.FilterGroups)filter.FilterGroup).ToString(), true, GalnovikViewModelBase.CurrentPageName);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (ContentFilter<Content> filter in e.OldItems)
                    {
                        AnalyticsClient.FilterApplied(Subtitle, filter.Name, ((ContentFilter<Content>.FilterGroups)filter.FilterGroup).ToString(), false, GalnovikViewModelBase.CurrentPageName);
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    AnalyticsClient.FiltersReset(Subtitle);
                    break;
            }

            // The clear button's visibility depends on both collections' counts, so it is
            // refreshed on every change.
            this.RaisePropertyChanged(nameof(IsClearButtonVisible));
            ActiveContentFilters = new ObservableCollection<ContentFilter<Content>>(ActiveContentFilterList);
            // FilteredContent must be recomputed before SetButtonText, which reads it for the
            // count.
            FilteredContent = GetContentFromFilters();
            SetButtonText();
        }

        /// <summary>
        /// Mirrors ActiveContentFiltersChanged for the history collection. It updates
        /// FilteredHistory and uses the history filter group names in analytics.
        /// </summary>
        private void ActiveResultFiltersChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e?.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Each added history filter is reported as applied.
                    foreach (HistoryFilter<ResultEntry> filter in e.NewItems)
                    {
                        AnalyticsClient.FilterApplied(Subtitle, filter.Name, ((HistoryFilter<ResultEntry>.FilterGroups)filter.FilterGroup).ToString(), true, GalnovikViewModelBase.CurrentPageName);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Each removed history filter is reported with false.
                    foreach (HistoryFilter<ResultEntry> filter in e.OldItems)
                    {
                        AnalyticsClient.FilterApplied(Subtitle, filter.Name, ((HistoryFilter<ResultEntry>.FilterGroups)filter.FilterGroup).ToString(), false, GalnovikViewModelBase.CurrentPageName);
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    AnalyticsClient.FiltersReset(Subtitle);
                    break;
            }

            this.RaisePropertyChanged(nameof(IsClearButtonVisible));
            ActiveResultFilters = new ObservableCollection<HistoryFilter<ResultEntry>>(ActiveResultFilterList);
            // Recomputed before the label so the count shown is current.
            FilteredHistory = GetResultsFromFilters();
            SetButtonText();
        }
    }
}
