/*
 * Shows a membership blocker when premium content is selected, logs the limited access on arrival,
 * and goes back when OK is pressed.
 */
using velreza.Infrastructure;
using System.Linq;
using System.Reactive;
using velreza.Analytics;
using Prism.Navigation;
using ReactiveUI;

namespace velreza.ViewModels
{
    public class PremiumBlockerViewModel : GalnovikViewModelBase
    {
        public ReactiveCommand<Unit, Unit> OkCommand { get; set; }

        private INavigationParameters returnParams;

        public PremiumBlockerViewModel(INavigationService navigationService) : base(navigationService)
        {
            OkCommand = ReactiveCommand.CreateFromTask(async () => { await GoBack(); });
        }

        public string BlockerText
        {
            get
            {
                // The message depends only on the first selected song, and at least one must be
                // selected. If that song's track is premium, the general text is shown; otherwise
                // the playlist is blamed.
                if (ContentSelection.SelectedSongs.First().Track.Premium)
                {
                    return "Only members can access premium Workouts and Punch Tracks in the app. Once you're a member, you'll get access to all premium content.";
                }
                else
                {
                    return "Your playlist contains a premium Punch Track that only members can access. Once you're a member, you'll get access to all premium content.";
                }
            }
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            AnalyticsClient.MembershipAccessLimited();

            returnParams = parameters;
            base.OnNavigatedTo(parameters);
        }
    }
}
