/*
 * Base view model for pages with a bottom bar. Five tab commands each raise BottomButonHit with a
 * destination name and then navigate there. The challenge dot and the time of the last check are
 * static, so every page built on this class shares one indicator and one one-minute throttle.
 * OnNavigatedTo resets the playback game type, may query waiting challenges, and only then calls
 * the base handler.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using velreza.ViewModels;
using Galnovik.Services.User;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using Xamarin.Forms;

namespace velreza.Infrastructure
{
    public class BottomBarViewModelBase : TopBarViewModelBase
    {
        readonly IUserService userService;

        public virtual int NavbarTab { get; set; } = -1;

        protected BottomBarViewModelBase(INavigationService navigationService, IUserService userService) : base(navigationService)
        {
            this.userService = userService;

            // Each command wraps Go with a fixed destination: the Settings tab goes to
            // "Preferences" and the Challenges tab goes to "ChallengesHub".
            HomeTabCommand = ReactiveCommand.CreateFromTask(() => Go("Home")); ;
            WorkoutTabCommand = ReactiveCommand.CreateFromTask(() => Go("Workout")); ;
            ProfileTabCommand = ReactiveCommand.CreateFromTask(() => Go("Profile")); ;
            SettingsTabCommand = ReactiveCommand.CreateFromTask(() => Go("Preferences"));
            ChallengesTabCommand = ReactiveCommand.CreateFromTask(() => Go("ChallengesHub"));
        }

        public virtual bool HasNavBar => true;

        #region User Info


        public string ProfileURL => userService.Account.CurrentUser.ProfileImage;
        #endregion

        #region Notification
        /// <summary>
        /// The field is static, so a value set on one page is seen by all pages. The change
        /// notification is raised only on the instance whose setter ran.
        /// </summary>
        static bool newChallengeDot;
        public bool NewChallengeDot { 
            get => newChallengeDot;
            set => this.RaiseAndSetIfChanged(ref newChallengeDot, value); }

        #endregion

        #region Commands
        public ReactiveCommand<Unit, Unit> HomeTabCommand { get; set; }
        public ReactiveCommand<Unit, Unit> WorkoutTabCommand { get; set; }
        public ReactiveCommand<Unit, Unit> ProfileTabCommand { get; set; }
        public ReactiveCommand<Unit, Unit> SettingsTabCommand { get; set; }
        public ReactiveCommand<Unit, Unit> ChallengesTabCommand { get; set; }
        #endregion Commands

        #region Checking for Challenges
        /// <summary>
        /// Stays null until a check completes without an exception. A query that returns null also
        /// counts as completed.
        /// </summary>
        static DateTime? lastChallengeCheck;

        public async override void OnNavigatedTo(INavigationParameters parameters)
        {
            Galnovik.PlaybackService.gameType = Galnovik.Services.Content.ContentTypes.WorkoutTypes.None;

            // On the challenges hub with the dot already lit, the query is skipped, so the dot
            // stays on.
            if (!(this is ChallengesHubViewModel && NewChallengeDot))
            {
                // Throttles the query. After a check at time t, another one runs only on a
                // navigation later than t plus one minute.
                if (lastChallengeCheck == null || lastChallengeCheck.Value.AddMinutes(1) < DateTime.Now)
                {

                    try
                    {
                        var checkingChallenges = await userService.WorkoutHistory.GetMatches(null, null, false, new System.Collections.Generic.List<ChallengeStatus> { ChallengeStatus.Waiting });

                        if (checkingChallenges?.challenges != null)
                        {

                            // Drops challenges the current user sent, keeping those from others.
                            // After RemoveAt the index steps back, because the next item has slid
                            // into the freed slot. For example, removing index 1 of three items
                            // moves the old index 2 to 1, which is examined next.
                            for (int challenge = 0; challenge < checkingChallenges.challenges.Count; challenge++)
                            {
                                if (checkingChallenges.challenges[challenge].challengerUuid == userService.Account.CurrentUser.Uuid)
                                {
                                    checkingChallenges.challenges.RemoveAt(challenge);
                                    challenge--;
                                }
                            }

                            if (checkingChallenges.challenges.Count > 0)
                            {
                                NewChallengeDot = true;
                            }
                            else NewChallengeDot = false;
                        }
                        lastChallengeCheck = DateTime.Now;
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, e.Message);
                    }

                }

            }
            base.OnNavigatedTo(parameters);
        }

        #endregion

        #region Events
        public event EventHandler<string> BottomButonHit;

        protected virtual void OnBottomButonHit(string destination)
        {
            BottomButonHit?.Invoke(this, destination);
        }
        #endregion

        /// <summary>
        /// The event is raised before the navigation check. Listeners therefore hear of every tap,
        /// even when AttemptNavigation returns false and no navigation follows.
        /// </summary>
        Task Go(string destination)
        {
            OnBottomButonHit(destination);
            if (!AttemptNavigation()) return Task.CompletedTask;
            return NavigateAsync(destination, null, false, 5000, false, false, false);
        }
    }
}
