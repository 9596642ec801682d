/*
 * Drives the location step of the profile questionnaire, where Continue becomes active once
 * LocationState is filled and then submits and moves on. Both Continue and Skip send analytics and
 * pick their destination through ScreenToGoTo, which checks the profile fields in a fixed order.
 * The Continue colours follow LocationState reactively.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Galnovik.Services.User;
using Galnovik.XamarinForms.Themes;
using Prism.Navigation;
using ReactiveUI;
using Xamarin.Forms;

namespace velreza.ViewModels
{
    public class Questionnaire_LocationViewModel : EditProfileViewModel
    {
        #region Properties

        private readonly ObservableAsPropertyHelper<string> continueColor;
        private readonly ObservableAsPropertyHelper<string> continueTextColor;

        #endregion

        #region Constructor

        public Questionnaire_LocationViewModel(INavigationService _navigation, IUserService userService) : base(_navigation, userService)
        {
            this.ContinueCommand = ReactiveCommand.CreateFromTask(this.Continue);

            // A null or empty LocationState keeps Continue gray, and any text switches it to the
            // primary colour.
            continueColor = this.WhenAnyValue(x => x.LocationState)
                .Select(text => string.IsNullOrEmpty(text) ?
                    DarkTheme.GetColorByName("NeutralsGray1") :
                    DarkTheme.GetColorByName("PrimaryMain"))
                .ToProperty(this, nameof(ContinueColor));

            continueTextColor = this.WhenAnyValue(x => x.LocationState)
                .Select(text => string.IsNullOrEmpty(text) ?
                    DarkTheme.GetColorByName("TextDarkQuaternary") :
                    DarkTheme.GetColorByName("TextLightPrimary"))
                .ToProperty(this, nameof(ContinueTextColor));

        }

        #endregion

        #region Command Delegates

        private async Task Continue()
        {
            if (!string.IsNullOrEmpty(this.LocationState))
            {
                // Analytics receives CombinedLocation, while the check that enables Continue looks
                // at LocationState only.
                Analytics.AnalyticsClient.SubmitQuestionnaire("Questionnaire_Location", "Location", !userService.JustSignedUp, userService.SettingsQuestionnaire, this.CombinedLocation);

                await Submit(ScreenToGoTo());
            }
        }

        protected override async Task SkipHit()
        {
            Analytics.AnalyticsClient.SkipQuestionnaire("Questionnaire_Location", "Location", !userService.JustSignedUp, userService.SettingsQuestionnaire);

            // Navigation finishes before the base skip handling runs.
            await NavigateAsync(ScreenToGoTo(), null, false);
            await base.SkipHit();
        }

        /// <summary>
        /// Returns the first step that still lacks data, so the order of checks matters. A missing
        /// avatar wins even for a new sign-up, and a new sign-up with an avatar goes Home before
        /// any other check. For an existing user with an avatar and a set birth date but a blank
        /// Gender, the result is Questionnaire_Gender.
        /// </summary>
        private string ScreenToGoTo()
        {
            if (this.HasUploadedAvatar == false)
                return "Questionnaire_ProfileImage";

            if (this.userService.JustSignedUp)
                return "Home";
     
            // A birth date of 1 January 1900 is treated as unset.
            if (this.DateOfBirth == new DateTime(1900, 1, 1))
                return "Questionnaire_DOB";

            if (string.IsNullOrWhiteSpace(this.Gender))
                return "Questionnaire_Gender";

            // A blank weight or a blank height in feet is enough to send the user to the weight
            // step.
            if (string.IsNullOrWhiteSpace(this.Weight) || string.IsNullOrWhiteSpace(this.HeightFeet))
                return "Questionnaire_Weight";

            return "Questionnaire_Genre";
        }

        #endregion Command Delegates

        #region Properties

        public override string Title
        {
            get
            {
                return string.Empty;
            }
        }

        public override bool HasBackButton
        {
            // New sign-ups get no back button on this step.
            get => !userService.JustSignedUp;
        }

        public override bool HasSkipButton
        {
            get
            {
                return true;
            }
        }

        protected override bool ForceUpdateInfo => true;

        #endregion Properties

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
