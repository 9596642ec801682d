/*
 * Date-of-birth step of the profile questionnaire, built on EditProfileViewModel. The date
 * 1900-01-01 stands for "nothing entered": Continue ignores it and the button colours stay greyed
 * until another date is picked. A real date is reported to analytics and submitted, and the next
 * screen is chosen from the first profile field still blank. Skipping shows a popup the first time
 * the shared seen flag is unset, and otherwise advances at once.
 */
using Galnovik.Services.User;
using Galnovik.XamarinForms.Themes;
using Prism.Navigation;
using ReactiveUI;
using velreza.Analytics;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace velreza.ViewModels
{
    public class Questionnaire_DOBViewModel : EditProfileViewModel
    {
        public Questionnaire_DOBViewModel(INavigationService navigationService, IUserService userService) : base(navigationService, userService)
        {
            ContinueCommand = ReactiveCommand.CreateFromTask(Continue);
            PopupAdvanceCommand = ReactiveCommand.CreateFromTask(SkipToNextQuestion);
            PopupDeclineCommand = ReactiveCommand.Create(() => { ShowPopup = false; });
            // Yields theme colour names, not colours. For example, a date of 1900-01-01 gives
            // "NeutralsGray1" and any other date gives "PrimaryMain".
            continueColor = this.WhenAnyValue(x => x.DateOfBirth)
                .Select(date => date == new DateTime(1900, 1, 1) ? DarkTheme.GetColorByName("NeutralsGray1") : DarkTheme.GetColorByName("PrimaryMain"))
                .ToProperty(this, nameof(ContinueColor));
            continueTextColor = this.WhenAnyValue(x => x.DateOfBirth)
                .Select(date => date == new DateTime(1900, 1, 1) ? DarkTheme.GetColorByName("TextDarkQuaternary") : DarkTheme.GetColorByName("TextLightPrimary"))
                .ToProperty(this, nameof(ContinueTextColor));
        }

        private bool showPopup;

        #region States

        public override bool HasBackButton => true;
        public override bool HasSkipButton => true;

        public override string Title => string.Empty;

        protected override bool ForceUpdateInfo => true;

        public bool ShowPopup
        {
            get => showPopup;
            set => this.RaiseAndSetIfChanged(ref showPopup, value);
        }

        #endregion

        #region Actions
        public ReactiveCommand<Unit, Unit> ContinueCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> PopupAdvanceCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> PopupDeclineCommand { get; private set; }
        #endregion

        #region Data
        private readonly ObservableAsPropertyHelper<string> continueColor;
        public string ContinueColor => continueColor.Value;
        private readonly ObservableAsPropertyHelper<string> continueTextColor;
        public string ContinueTextColor => continueTextColor.Value;
        #endregion

        async private Task Continue()
        {
            if (DateOfBirth != new DateTime(1900, 1, 1))
            {
                AnalyticsClient.SubmitQuestionnaire("Questionnaire_DOB", "Date of Birth", !userService.JustSignedUp, userService.SettingsQuestionnaire, DateOfBirth);

                await Submit(ScreenToGoTo());
            }
        }

        async protected override Task SkipHit()
        {
            // The flag is a static on EditProfilePictureViewModel, so once any screen sets it,
            // later skips here advance without the popup.
            if (EditProfilePictureViewModel.questionnaireSkipPopup1Seen)
            {
                await SkipToNextQuestion();
            }
            else
            {
                EditProfilePictureViewModel.questionnaireSkipPopup1Seen = true;
                // Only shows the popup; advancing is left to PopupAdvanceCommand, while
                // PopupDeclineCommand just hides it.
                ShowPopup = true;
            }

            // Runs after either branch, so the base skip handling follows the direct advance as
            // well as the popup.
            await base.SkipHit();
        }

        async private Task SkipToNextQuestion()
        {
            AnalyticsClient.SkipQuestionnaire("Questionnaire_DOB", "Date of Birth", !userService.JustSignedUp, userService.SettingsQuestionnaire);
            await NavigateAsync(ScreenToGoTo());
        }

        /// <summary>
        /// Gender is checked first, then weight and height, where only HeightFeet is checked. A set
        /// Gender with an empty Weight goes to "Questionnaire_Weight"; with all three filled it
        /// goes to "Questionnaire_Genre".
        /// </summary>
        private string ScreenToGoTo()
        {
            if (string.IsNullOrWhiteSpace(Gender))
            {
                return "Questionnaire_Gender";
            }
            else if (string.IsNullOrWhiteSpace(Weight) || string.IsNullOrWhiteSpace(HeightFeet))
            {
                return "Questionnaire_Weight";
            }
            else
            {
                return "Questionnaire_Genre";
            }
        }
    }
}
