/*
 * Builds a user profile screen entirely in code. It has two top tabs that switch between an
 * overview section and a history section. The overview holds a header, record tiles, punch goals,
 * a row of streak dates and a grid of performance metrics; the history section holds a filter chip
 * bar and a list of workout results. Almost every displayed value, command and visibility flag is
 * bound by property name against the page's binding context, so the values appear only once that
 * context exposes the matching `ProfileViewModel` members. The constructor first calls
 * `InitializeComponent`, which creates the tree and assigns the fields. It then attaches the
 * history list and chip filter bindings to controls that exist only after that call.
 */
using velreza.Controls;
using velreza.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Profile : BottomBarPage
    {
        /// <summary>
        /// Created by `CreatePunchesThrown` while `InitializeComponent` runs, and null until then.
        /// The row and column numbers in the names match their index in that grid.
        /// </summary>
        private RowDefinition punchesThrownRow0;
        private RowDefinition punchesThrownRow2;
        private ColumnDefinition punchesThrownColumn1;
        private ColumnDefinition punchesThrownColumn3;
        private Label punchesThrownLabel;
        private FillMeter punchesThrownMeter1;
        private FillMeter punchesThrownMeter2;
        /// <summary>
        /// Created by `CreatePerformance`; each number in a name is that row's index among the 19
        /// rows of the performance grid.
        /// </summary>
        private RowDefinition performanceRow0;
        private RowDefinition performanceRow2;
        private RowDefinition performanceRow6;
        private RowDefinition performanceRow8;
        private RowDefinition performanceRow9;
        private RowDefinition performanceRow11;
        private RowDefinition performanceRow13;
        private RowDefinition performanceRow15;
        private RowDefinition performanceRow16;
        private RowDefinition performanceRow18;
        /// <summary>
        /// Label fields assigned in `CreatePerformance` so the page keeps references to them after
        /// the layout is built.
        /// </summary>
        private Label performanceTrendsTitle;
        private Label caloriesBurned;
        private Label caloriesBurnedTitle;
        private Label activitiesCompleted;
        private Label activitiesCompletedTitle;
        private Label activeTime;
        private Label activeTimeTitle;
        private Label totalPunches;
        private Label totalPunchesTitle;
        private Label goodHits;
        private Label goodHitsTitle;
        private Label avgForce;
        private Label avgForceTitle;
        private CollectionView historyListView;
        private ChipFilter chipFilter;

        public Profile()
        {
            // Must run first, because `historyListView` and `chipFilter` are only assigned inside
            // it; the bindings below would otherwise dereference null fields.
            InitializeComponent();

            // Each element of `ResultsDisplay` becomes the binding context of one templated item,
            // which is what the "." binding below relies on.
            historyListView.SetBinding(ItemsView.ItemsSourceProperty, nameof(ProfileViewModel.ResultsDisplay));
            historyListView.ItemTemplate = new DataTemplate(() =>
            {
                var grid = new Grid();
                var resultView = new ProfileResult
                {
                    Margin = new Thickness(10, 0, 10, 24),
                };
                // Inside an item template the binding context is the list item, so
                // `FindAncestorBindingContext` walks up the visual tree to the first ancestor
                // whose context is a `ProfileViewModel`. This lets every item call the page-level
                // delete command. OneTime resolves the command once rather than tracking later
                // changes.
                resultView.SetBinding(ProfileResult.DeleteCommandProperty, new Binding("DeleteWorkoutCommand", BindingMode.OneTime, source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ProfileViewModel))));
                // Path "." binds to the item itself, passing the whole result entry to the view.
                resultView.SetBinding(ProfileResult.ResultEntryProperty, new Binding("."));
                resultView.SetBinding(ProfileResult.TapCommandProperty, new Binding("TapWorkoutCommand", BindingMode.OneTime, source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ProfileViewModel))));
                grid.Children.Add(resultView);
                // Fixed height per item; together with the 24-unit bottom margin it sets the
                // spacing between consecutive results.
                grid.HeightRequest = 148;
                // A headless layout is dropped from the native view hierarchy, so this wrapper
                // grid adds no renderer of its own.
                CompressedLayout.SetIsHeadless(grid, true);
                return grid;
            });

            chipFilter.SetBinding(ChipFilter.ChipCommandProperty, nameof(ProfileViewModel.FilterChipCommand));
            // TwoWay lets selections made in the chip bar flow back into `ActiveFilters`, not only
            // be displayed from it.
            chipFilter.SetBinding(ChipFilter.ActiveFiltersProperty, nameof(ProfileViewModel.ActiveFilters), BindingMode.TwoWay);
            chipFilter.SetBinding(ChipFilter.FilterButtonCommandProperty, nameof(ProfileViewModel.FilterButtonCommand));
        }

        /// <summary>
        /// Builds the whole visual tree and stores selected controls in fields. Two triggers on
        /// `TopTab` decide which section shows: with `TopTab` equal to 1 the overview hides and the
        /// history shows. For any other value, the overview keeps its default visibility and the
        /// history stays at its initial hidden state.
        /// </summary>
        private void InitializeComponent()
        {
            var topTabs = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition() }
            };
            topTabs.Children.Add(CreateTabButton(nameof(ProfileViewModel.TabText), nameof(ProfileViewModel.TabCommands), 0), 0, 0);
            topTabs.Children.Add(CreateTabButton(nameof(ProfileViewModel.TabText), nameof(ProfileViewModel.TabCommands), 1), 1, 0);

            var overviewSection = new StackLayout
            {
                Children =
                {
                    CreateHeader(),
                    CreateRecords(),
                    CreatePunchesThrown(),
                    CreateStreak(),
                    CreatePerformance()
                }
            };
            overviewSection.Triggers.Add(CreateTopTabTrigger(1, false));

            chipFilter = new ChipFilter();
            historyListView = new CollectionView();
            var historySection = new StackLayout
            {
                IsVisible = false,
                Children = { chipFilter, historyListView }
            };
            historySection.Triggers.Add(CreateTopTabTrigger(1, true));

            BottomBarPageContent = new ScrollView
            {
                Content = new StackLayout
                {
                    Children = { topTabs, overviewSection, historySection }
                }
            };
        }

        /// <summary>
        /// Returns a trigger that sets `IsVisible` to `visible` while the bound `TopTab` equals
        /// `tab`. When the value no longer matches, the setter is undone and the element's own
        /// `IsVisible` value applies again.
        /// </summary>
        private static DataTrigger CreateTopTabTrigger(int tab, bool visible)
        {
            var trigger = new DataTrigger(typeof(StackLayout))
            {
                Binding = new Binding(nameof(ProfileViewModel.TopTab), BindingMode.TwoWay),
                Value = tab
            };
            trigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = visible });
            return trigger;
        }

        /// <summary>
        /// Binds through an indexer path. For example, index 1 with "TabText" yields the path
        /// "TabText[1]", so each button reads one element of the text and command collections.
        /// Those collections need at least index + 1 entries for the binding to resolve.
        /// </summary>
        private static Button CreateTabButton(string textPath, string commandPath, int index)
        {
            var button = new Button();
            button.SetBinding(Button.TextProperty, $"{textPath}[{index}]");
            button.SetBinding(Button.CommandProperty, $"{commandPath}[{index}]");
            return button;
        }

        /// <summary>
        /// With a null format the label shows the bound value's default string. Otherwise the
        /// format is applied, e.g. "{0} Followers" turns 12 into "12 Followers".
        /// </summary>
        private static Label CreateBoundLabel(string path, string format = null)
        {
            var label = new Label();
            label.SetBinding(Label.TextProperty, new Binding(path, stringFormat: format));
            return label;
        }

        /// <summary>
        /// Static because it keeps no references: every element is created, bound and returned
        /// inside the header stack.
        /// </summary>
        private static View CreateHeader()
        {
            var picture = new Image { WidthRequest = 96, HeightRequest = 96 };
            picture.SetBinding(Image.SourceProperty, nameof(ProfileViewModel.ProfilePic));

            var premiumBadge = new Label { Text = "PREMIUM" };
            // The badge text is fixed and only its visibility is bound, so `IsPremium` must supply
            // a bool.
            premiumBadge.SetBinding(VisualElement.IsVisibleProperty, nameof(ProfileViewModel.IsPremium));

            var editButton = new Button { Text = "Edit Profile" };
            editButton.SetBinding(Button.CommandProperty, nameof(ProfileViewModel.EditProfileCommand));

            var searchButton = new Button { Text = "Search" };
            searchButton.SetBinding(Button.CommandProperty, nameof(ProfileViewModel.SearchCommand));

            var followers = CreateBoundLabel(nameof(ProfileViewModel.Followers), "{0} Followers");
            // Labels have no command of their own, so the tap gesture carries the command binding.
            // The same pattern repeats for the following count below.
            var followersTap = new TapGestureRecognizer();
            followersTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(ProfileViewModel.ShowFollowersCommmand));
            followers.GestureRecognizers.Add(followersTap);

            var following = CreateBoundLabel(nameof(ProfileViewModel.Following), "{0} Following");
            var followingTap = new TapGestureRecognizer();
            followingTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(ProfileViewModel.ShowFollowingCommmand));
            following.GestureRecognizers.Add(followingTap);

            return new StackLayout
            {
                Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children = { editButton, premiumBadge, searchButton }
                    },
                    picture,
                    CreateBoundLabel(nameof(ProfileViewModel.Username)),
                    CreateBoundLabel(nameof(ProfileViewModel.Location)),
                    CreateBoundLabel(nameof(ProfileViewModel.JoinedDate)),
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children = { followers, following }
                    }
                }
            };
        }

        /// <summary>
        /// Stacks a bound value above a fixed caption; the caption never changes, only the value
        /// updates.
        /// </summary>
        private static View CreateRecord(string title, string path)
        {
            return new StackLayout
            {
                Children =
                {
                    CreateBoundLabel(path),
                    new Label { Text = title }
                }
            };
        }

        private static View CreateRecords()
        {
            var grid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition(), new ColumnDefinition() }
            };
            // `Add(view, left, top)` takes column before row. These six calls fill a three-column
            // grid, with the first three records in row 0 and the last three in row 1.
            grid.Children.Add(CreateRecord("Leaderboard Top 10s", nameof(ProfileViewModel.LeaderboardTopTens)), 0, 0);
            grid.Children.Add(CreateRecord("Longest Weekly Streak", nameof(ProfileViewModel.LongestWeeklyStreak)), 1, 0);
            grid.Children.Add(CreateRecord("Match Wins", nameof(ProfileViewModel.MatchWins)), 2, 0);
            grid.Children.Add(CreateRecord("Top Activity", nameof(ProfileViewModel.TopActivity)), 0, 1);
            grid.Children.Add(CreateRecord("Top Genre", nameof(ProfileViewModel.TopGenre)), 1, 1);
            grid.Children.Add(CreateRecord("Total Punches", nameof(ProfileViewModel.TotalPunchesEver)), 2, 1);
            return grid;
        }

        /// <summary>
        /// Instance method rather than static because it stores the rows, columns, label and meters
        /// in fields. Calling it again would replace those references with new controls.
        /// </summary>
        private View CreatePunchesThrown()
        {
            punchesThrownRow0 = new RowDefinition { Height = GridLength.Auto };
            punchesThrownRow2 = new RowDefinition { Height = GridLength.Auto };
            // The fixed 16-unit columns at indexes 0 and 2 act as gutters, and columns 1 and 3
            // split the remaining width equally between the daily and weekly halves.
            punchesThrownColumn1 = new ColumnDefinition { Width = GridLength.Star };
            punchesThrownColumn3 = new ColumnDefinition { Width = GridLength.Star };
            punchesThrownLabel = new Label { Text = "Punches Thrown" };
            punchesThrownMeter1 = new FillMeter();
            punchesThrownMeter2 = new FillMeter();

            var grid = new Grid
            {
                RowDefinitions =
                {
                    punchesThrownRow0,
                    new RowDefinition { Height = GridLength.Auto },
                    punchesThrownRow2,
                    new RowDefinition { Height = GridLength.Auto }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(16) },
                    punchesThrownColumn1,
                    new ColumnDefinition { Width = new GridLength(16) },
                    punchesThrownColumn3
                }
            };

            grid.Children.Add(punchesThrownLabel, 1, 0);
            // Spanning 3 columns from column 1 covers columns 1 through 3, i.e. both content
            // columns and the gutter between them.
            Grid.SetColumnSpan(punchesThrownLabel, 3);

            // The meter and the daily counts share column 1 in rows 1 and 2; the weekly
            // equivalents mirror them in column 3.
            grid.Children.Add(punchesThrownMeter1, 1, 1);
            grid.Children.Add(new StackLayout
            {
                Children =
                {
                    CreateBoundLabel(nameof(ProfileViewModel.PunchesToday)),
                    CreateBoundLabel(nameof(ProfileViewModel.DailyPunchGoal), "Daily goal: {0}")
                }
            }, 1, 2);

            grid.Children.Add(punchesThrownMeter2, 3, 1);
            grid.Children.Add(new StackLayout
            {
                Children =
                {
                    CreateBoundLabel(nameof(ProfileViewModel.PunchesThisWeek)),
                    CreateBoundLabel(nameof(ProfileViewModel.WeeklyPunchGoal), "Weekly goal: {0}")
                }
            }, 3, 2);

            var goalButton = new Button { Text = "Set Goal" };
            goalButton.SetBinding(Button.CommandProperty, nameof(ProfileViewModel.PunchGoalCommand));
            grid.Children.Add(goalButton, 1, 3);
            // Same span as the title label, so the button stretches across both halves in the last
            // row.
            Grid.SetColumnSpan(goalButton, 3);

            return grid;
        }

        /// <summary>
        /// Each item is bound as a whole ("."), so the format is applied to the item itself. For a
        /// DateTime, "{0:ddd d}" gives the abbreviated day name and the day of month without a
        /// leading zero, e.g. "Mon 3" in an English culture.
        /// </summary>
        private static View CreateStreak()
        {
            var streak = new CollectionView
            {
                ItemsLayout = LinearItemsLayout.Horizontal,
                HeightRequest = 48,
                ItemTemplate = new DataTemplate(() => CreateBoundLabel(".", "{0:ddd d}"))
            };
            streak.SetBinding(ItemsView.ItemsSourceProperty, nameof(ProfileViewModel.StreakDates));
            return streak;
        }

        /// <summary>
        /// The grid has 2 columns and 19 rows; rows 2, 6, 10 and 14 are fixed 10-unit spacers. The
        /// title fills row 0 and the trend tabs fill row 1. Two metric bands follow, each three
        /// rows tall, in rows 3–5 and 7–9, and the good hits and average force pairs sit in rows
        /// 11–12.
        /// </summary>
        private View CreatePerformance()
        {
            performanceRow0 = new RowDefinition { Height = GridLength.Auto };
            performanceRow2 = new RowDefinition { Height = new GridLength(10) };
            performanceRow6 = new RowDefinition { Height = new GridLength(10) };
            performanceRow8 = new RowDefinition { Height = GridLength.Auto };
            performanceRow9 = new RowDefinition { Height = GridLength.Auto };
            performanceRow11 = new RowDefinition { Height = GridLength.Auto };
            performanceRow13 = new RowDefinition { Height = GridLength.Auto };
            performanceRow15 = new RowDefinition { Height = GridLength.Auto };
            performanceRow16 = new RowDefinition { Height = GridLength.Auto };
            performanceRow18 = new RowDefinition { Height = GridLength.Auto };

            var grid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition() },
                RowDefinitions =
                {
                    performanceRow0,
                    new RowDefinition { Height = GridLength.Auto },
                    performanceRow2,
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    performanceRow6,
                    new RowDefinition { Height = GridLength.Auto },
                    performanceRow8,
                    performanceRow9,
                    new RowDefinition { Height = new GridLength(10) },
                    performanceRow11,
                    new RowDefinition { Height = GridLength.Auto },
                    performanceRow13,
                    new RowDefinition { Height = new GridLength(10) },
                    performanceRow15,
                    performanceRow16,
                    new RowDefinition { Height = GridLength.Auto },
                    performanceRow18
                }
            };

            performanceTrendsTitle = new Label { Text = "Performance Trends" };
            grid.Children.Add(performanceTrendsTitle, 0, 0);
            // Spans both columns so the heading is not confined to the left half.
            Grid.SetColumnSpan(performanceTrendsTitle, 2);

            var trendsTabs = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition(), new ColumnDefinition() }
            };
            // Same indexer pattern as the top tabs; three buttons need at least three entries in
            // `TrendsTabText` and `TrendsTabCommands`.
            trendsTabs.Children.Add(CreateTabButton(nameof(ProfileViewModel.TrendsTabText), nameof(ProfileViewModel.TrendsTabCommands), 0), 0, 0);
            trendsTabs.Children.Add(CreateTabButton(nameof(ProfileViewModel.TrendsTabText), nameof(ProfileViewModel.TrendsTabCommands), 1), 1, 0);
            trendsTabs.Children.Add(CreateTabButton(nameof(ProfileViewModel.TrendsTabText), nameof(ProfileViewModel.TrendsTabCommands), 2), 2, 0);
            grid.Children.Add(trendsTabs, 0, 1);
            Grid.SetColumnSpan(trendsTabs, 2);

            caloriesBurned = CreateBoundLabel(nameof(ProfileViewModel.CaloriesBurned));
            caloriesBurnedTitle = new Label { Text = "Calories Burned" };
            // Starting at row 3, `AddMetric` fills rows 3, 4 and 5 of column 0. The next call uses
            // column 1 for the same band.
            AddMetric(grid, caloriesBurned, caloriesBurnedTitle,
                nameof(ProfileViewModel.CaloriesBurnedChange), nameof(ProfileViewModel.CaloriesBurnedDiff), 0, 3);

            activitiesCompleted = CreateBoundLabel(nameof(ProfileViewModel.ActivitiesCompleted));
            activitiesCompletedTitle = new Label { Text = "Activities Completed" };
            AddMetric(grid, activitiesCompleted, activitiesCompletedTitle,
                nameof(ProfileViewModel.ActivitiesCompletedChange), nameof(ProfileViewModel.ActivitiesCompletedDiff), 1, 3);

            activeTime = CreateBoundLabel(nameof(ProfileViewModel.ActiveTime));
            activeTimeTitle = new Label { Text = "Active Time" };
            // Starts the second band at row 7, past the spacer at row 6, so these metrics fill
            // rows 7 to 9.
            AddMetric(grid, activeTime, activeTimeTitle,
                nameof(ProfileViewModel.ActiveTimeChange), nameof(ProfileViewModel.ActiveTimeDiff), 0, 7);

            totalPunches = CreateBoundLabel(nameof(ProfileViewModel.TotalPunches));
            totalPunchesTitle = new Label { Text = "Total Punches" };
            AddMetric(grid, totalPunches, totalPunchesTitle,
                nameof(ProfileViewModel.TotalPunchesChange), nameof(ProfileViewModel.TotalPunchesDiff), 1, 7);

            // Unlike the metrics above, these labels are created with no binding and are placed
            // directly as a value and caption pair in rows 11 and 12.
            goodHits = new Label();
            goodHitsTitle = new Label { Text = "Good Hits" };
            grid.Children.Add(goodHits, 0, 11);
            grid.Children.Add(goodHitsTitle, 0, 12);

            avgForce = new Label();
            avgForceTitle = new Label { Text = "Avg Force" };
            grid.Children.Add(avgForce, 1, 11);
            grid.Children.Add(avgForceTitle, 1, 12);

            return grid;
        }

        /// <summary>
        /// Places one metric as three stacked cells in a single column: the value at `row`, a
        /// change and diff pair at `row + 1`, and the caption at `row + 2`. Callers must leave
        /// those three rows free.
        /// </summary>
        private static void AddMetric(Grid grid, Label value, Label title, string changePath, string diffPath, int column, int row)
        {
            grid.Children.Add(value, column, row);
            grid.Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    CreateBoundLabel(changePath, "{0:+0;-0;0}"),
                    CreateBoundLabel(diffPath)
                }
            }, column, row + 1);
            grid.Children.Add(title, column, row + 2);
        }
    }
}
