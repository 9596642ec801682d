/*
 * Lets the user edit a daily punch goal and shows the weekly goal derived from it. The text field
 * is parsed into DailyPunchGoal, which falls back to the stored preference when the text is not a
 * whole number. WeeklyPunchGoal is always seven times that value. Submit logs the change, writes
 * the goal to preferences and navigates back. DailyPunches and WeeklyPunches are set only from
 * navigation parameters.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using velreza.Infrastructure;
using Galnovik.Services.User;
using Prism.Navigation;
using ReactiveUI;

namespace velreza.ViewModels
{
    public class SetDailyPunchGoalViewModel : TopBarViewModelBase
    {
        private readonly IUserService userService;

        private string dailyPunchGoalField;
        private int dailyPunches;
        private int weeklyPunches;

        private readonly ObservableAsPropertyHelper<int> dailyPunchGoal;
        private readonly ObservableAsPropertyHelper<int> weeklyPunchGoal;

        public SetDailyPunchGoalViewModel(INavigationService _navigation, IUserService userService) : base(_navigation)
        {
            this.userService = userService;

            SubmitCommand = ReactiveCommand.CreateFromTask(Submit);

            // Example: "12" gives 12 and a weekly goal of 84, while empty or "abc" falls back to
            // the stored goal, so 100 would give 700.
            dailyPunchGoal = this.WhenAnyValue(x => x.DailyPunchGoalField).Select(x =>
            {
                return int.TryParse(x, out int newPunch) ? newPunch : userService.Preferences.DailyPunchGoal;
            })
                                                                          .ToProperty(this, nameof(DailyPunchGoal));

            weeklyPunchGoal = this.WhenAnyValue(x => x.DailyPunchGoal).Select(x =>
            {
                return x * 7;
            })
                                                                      .ToProperty(this, nameof(WeeklyPunchGoal));
        }

        public override string Title => "PROFILE";
        public override string Subtitle => "PUNCH GOALS";

        public override bool HasBackButton => true;

        /// <summary>
        /// "n0" adds group separators and no decimals, so 1500 shows as "1,500" in an English
        /// culture; typing that text back fails int.TryParse and falls back to the stored goal.
        /// </summary>
        public string Placeholder => userService.Preferences.DailyPunchGoal.ToString("n0");

        public string DailyPunchGoalField
        {
            get { return dailyPunchGoalField; }
            // The value is stored trimmed, so " 20 " parses as 20.
            set { this.RaiseAndSetIfChanged(ref dailyPunchGoalField, value.Trim()); }
        }

        public int DailyPunches
        {
            get { return dailyPunches; }
            set { this.RaiseAndSetIfChanged(ref dailyPunches, value); }
        }

        public int WeeklyPunches
        {
            get { return weeklyPunches; }
            set { this.RaiseAndSetIfChanged(ref weeklyPunches, value); }
        }

        public int DailyPunchGoal => dailyPunchGoal.Value;
        public int WeeklyPunchGoal => weeklyPunchGoal.Value;

        public ReactiveCommand<Unit, Unit> SubmitCommand { get; private set; }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // The cast requires these parameters to be boxed ints; any other type throws.
            if (parameters.ContainsKey("dailyPunches"))
                DailyPunches = (int)parameters["dailyPunches"];

            if (parameters.ContainsKey("weeklyPunches"))
                WeeklyPunches = (int)parameters["weeklyPunches"];
        }

        private async Task Submit()
        {
            // Logging runs before the assignment, so the old preference is still available as the
            // previous value.
            Analytics.AnalyticsClient.SettingChanged(DailyPunchGoal, userService.Preferences.DailyPunchGoal, nameof(DailyPunchGoal));

            // If the field was never edited or holds no valid number, this writes back the same
            // stored value.
            userService.Preferences.DailyPunchGoal = DailyPunchGoal;
            await GoBack();
        }
    }
}
