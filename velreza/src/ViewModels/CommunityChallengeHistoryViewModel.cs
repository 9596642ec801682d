/*
 * Shows the user's past community challenges and lets one be opened. The list is read once, in the
 * constructor, from the viewing history held by the user service, and stays empty when that
 * history is null. Tapping an item runs ViewCommunityChallengeCommand, which acts only when the
 * history is marked tappable. It then stores the challenge as the playback service's current
 * round, flags it as just completed, logs the view and navigates to the description page.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using Galnovik;
using Galnovik.Services.Content;
using Galnovik.Services.User;
using velreza.Analytics;
using velreza.Infrastructure;
using Prism.Navigation;
using ReactiveUI;

namespace velreza.ViewModels
{
    public class CommunityChallengeHistoryViewModel : TopBarViewModelBase
    {
        private readonly IUserService userService;
        /// <summary>
        /// Starts as an empty list, so the bound view has something to show when there is no
        /// viewing history.
        /// </summary>
        private List<CommunityChallenge> communityChallenges = new List<CommunityChallenge>();

        public CommunityChallengeHistoryViewModel(
            INavigationService _navigation,
            IUserService userService,
            IContentService contentService
        ) : base(_navigation)
        {
            this.userService = userService;
            ViewCommunityChallengeCommand = ReactiveCommand.CreateFromTask<CommunityChallenge>(ViewCommunityChallenge);
            if (userService.WorkoutHistory.ViewingHistory != null)
                CommunityChallenges = userService.WorkoutHistory.ViewingHistory.list;
        }
        
        public override string Title => "CHALLENGES";
        public override string Subtitle => "COMMUNITY CHALLENGES HISTORY";
        public override bool HasBackButton => true;
        public ReactiveCommand<CommunityChallenge, Unit> ViewCommunityChallengeCommand { get; private set; }

        public List<CommunityChallenge> CommunityChallenges
        {
            get => communityChallenges;
            set => this.RaiseAndSetIfChanged(ref communityChallenges, value);
        }

        
        private async Task ViewCommunityChallenge(CommunityChallenge challenge)
        {
            // A null history counts as not tappable, because null compared with true is false, so
            // taps then do nothing.
            if (userService.WorkoutHistory.ViewingHistory?.tappable != true)
                return;

            // The description page is handed the challenge through this static field, so it must
            // be set before navigating.
            PlaybackService.currentRound = challenge;
            PlaybackService.currentRound.JustCompleted = true;
            AnalyticsClient.ViewCommunityChallenge(challenge, "CommunityChallengeHistory");
            await NavigateAsync("CommunityChallengeDescription", null, false);
        }
    }
}
