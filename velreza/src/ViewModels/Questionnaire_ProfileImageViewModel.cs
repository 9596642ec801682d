/*
 * Drives the profile picture step of the questionnaire on top of EditProfilePictureViewModel.
 * Continue is active only once ChangesMade is true, and it then accepts the picture changes while
 * navigating to the next step. Both Continue and Skip log analytics and ask ScreenToGoTo for the
 * target, which reads the stored profile from the user service rather than local fields. The
 * Continue colours track ChangesMade.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Galnovik.Services.User;
using Galnovik.XamarinForms.Themes;
using Prism.Navigation;
using ReactiveUI;

namespace velreza.ViewModels
{
    public class Questionnaire_ProfileImageViewModel : EditProfilePictureViewModel
    {
        #region Properties

        private IUserService userService;
        private readonly ObservableAsPropertyHelper<string> continueColor;
        private readonly ObservableAsPropertyHelper<string> continueTextColor;
        #endregion Properties



		#region Constructor

		public Questionnaire_ProfileImageViewModel(INavigationService _navigation, IUserService userService) : base(_navigation, userService)
		{
            this.userService = userService;
            this.ContinueCommand = ReactiveCommand.CreateFromTask(this.Continue);

            // A true ChangesMade gives the primary colour, and false keeps it gray.
            continueColor = this.WhenAnyValue(x => x.ChangesMade)
                .Select(x => x ? DarkTheme.GetColorByName("PrimaryMain") : DarkTheme.GetColorByName("NeutralsGray1"))
                .ToProperty(this, nameof(ContinueColor));

            continueTextColor = this.WhenAnyValue(x => x.ChangesMade)
                .Select(x => x ? DarkTheme.GetColorByName("TextLightPrimary") : DarkTheme.GetColorByName("TextDarkQuaternary"))
                .ToProperty(this, nameof(ContinueTextColor));
        }

		#endregion Constructor

		#region Command Delegates

		private async Task Continue()
		{
            if (this.ChangesMade)
            {
                Analytics.AnalyticsClient.SubmitQuestionnaire("Questionnaire_ProfileImage", "Profile Pic", !this.userService.JustSignedUp, userService.SettingsQuestionnaire);

                // The target is resolved before AcceptChanges, which receives it as the screen to
                // go to.
                var screen = await ScreenToGoTo();
                await AcceptChanges(screen);
            }
		}

        protected override async Task SkipHit()
        {
            Analytics.AnalyticsClient.SkipQuestionnaire("Questionnaire_ProfileImage", "Profile Pic", !this.userService.JustSignedUp, userService.SettingsQuestionnaire);

            var screen = await ScreenToGoTo();
            // As in Continue, the profile lookup finishes before any navigation, and the base skip
            // handling runs last.
            await NavigateAsync(screen, null, false);
            await base.SkipHit();
        }

        /// <summary>
        /// The profile is fetched on every call, even when JustSignedUp then returns Home at once.
        /// The checks find the first missing field in this order: a null or 1 January 1900 birth
        /// date, then gender, then weight or height. For example, a profile with a birth date and
        /// gender but no heightCm yields Questionnaire_Weight.
        /// </summary>
        private async Task<string> ScreenToGoTo()
        {
            var userInfo = (await userService.WorkoutHistory.GetProfile()).userInfo;

            if (this.userService.JustSignedUp)
                return "Home";

            if (!(userInfo.dob.HasValue) || userInfo.dob == new DateTime(1900, 1, 1))
                return "Questionnaire_DOB";

            if (!(userInfo.gender.HasValue))
                return "Questionnaire_Gender";

            if (!(userInfo.weightKg.HasValue) || !(userInfo.heightCm.HasValue))
                return "Questionnaire_Weight";

            return "Questionnaire_Genre";
        }

        #endregion Command Delegates

        #region Parameters

        public override string Title
        {
            get
            {
                return string.Empty;
            }
        }

        public override bool HasBackButton
        {
            // The back button is hidden for new sign-ups, as on the location step.
            get => !userService.JustSignedUp;
        }

        public override bool HasSkipButton
        {
            get
            {
                return true;
            }
        }

        #endregion

        #region Commands

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ContinueCommand { get; private set; }

        public string ContinueColor
        {
            get => continueColor.Value;
        }

        public string ContinueTextColor
        {
            get => continueTextColor.Value;
        }
        #endregion
    }
}
