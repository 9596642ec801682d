/*
 * Handles the height-and-weight step of the questionnaire. The inherited Weight, HeightFeet and
 * HeightInches strings drive two derived colours for the continue button and the Continue command,
 * which logs the answer to analytics and submits, naming the genre question as the next step. A
 * skip goes through SkipHit: it either shows a once-per-session popup, whose advance command runs
 * the same skip path, or skips straight on. In both cases base.SkipHit is awaited afterwards.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using velreza.Infrastructure;
using velreza.Views;
using Galnovik.Services.User;
using Galnovik.Services.User.ResponseClasses;
using Galnovik.XamarinForms.Themes;
using Prism.Navigation;
using ReactiveUI;

namespace velreza.ViewModels
{
    /// <summary>
    /// Onboarding question for height and weight; either answer alone is enough to continue.
    /// </summary>
    public class Questionnaire_WeightViewModel : EditProfileViewModel
    {
        bool showPopup;

        readonly ObservableAsPropertyHelper<string> continueColor;
        readonly ObservableAsPropertyHelper<string> continueTextColor;

        public Questionnaire_WeightViewModel(INavigationService navigationService, IUserService userService) : base(navigationService, userService)
        {
            ContinueCommand = ReactiveCommand.CreateFromTask(Continue);
            PopupAdvanceCommand = ReactiveCommand.CreateFromTask(SkipToNextQuestion);
            // Declining only hides the popup. The seen flag stays set, so the next skip goes
            // straight on.
            PopupDeclineCommand = ReactiveCommand.Create(() => { ShowPopup = false; });

            // The continue button looks enabled when either Weight or HeightFeet is non-empty;
            // HeightInches alone does not count, the same as in Continue.
            continueColor = Observable.CombineLatest(this.WhenAnyValue(x => x.Weight), this.WhenAnyValue(x => x.HeightFeet)).Select(changed => changed.Any(x => !string.IsNullOrEmpty(x))
                                                                                                          ? DarkTheme.GetColorByName("PrimaryMain")
                                                                                                          : DarkTheme.GetColorByName("NeutralsGray1"))
                                                                               .ToProperty(this, nameof(ContinueColor));

            // Uses the same inputs and test as continueColor, so the button and text colours
            // switch together. WhenAnyValue emits the current values when subscribed, so
            // CombineLatest yields a colour from the start.
            continueTextColor = Observable.CombineLatest(this.WhenAnyValue(x => x.Weight), this.WhenAnyValue(x => x.HeightFeet)).Select(changed => changed.Any(x => !string.IsNullOrEmpty(x))
                                                                                                              ? DarkTheme.GetColorByName("TextLightPrimary")
                                                                                                              : DarkTheme.GetColorByName("TextDarkQuaternary"))
                                                                                   .ToProperty(this, nameof(ContinueTextColor));
        }

        public override bool HasBackButton => true;
        public override bool HasSkipButton => true;

        public override string Title => string.Empty;

        /// <summary>
        /// Forces the profile info to be sent on submit for this screen.
        /// </summary>
        protected override bool ForceUpdateInfo => true;

        public bool ShowPopup
        {
            get { return showPopup; }
            set { this.RaiseAndSetIfChanged(ref showPopup, value); }
        }

        public ReactiveCommand<Unit, Unit> ContinueCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> PopupAdvanceCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> PopupDeclineCommand { get; private set; }

        public string ContinueColor => continueColor.Value;
        public string ContinueTextColor => continueTextColor.Value;

        async Task Continue()
        {
            // Null and empty both count as no answer. A whitespace-only string counts as an
            // answer, because only IsNullOrEmpty is checked.
            if (!string.IsNullOrEmpty(Weight) || !string.IsNullOrEmpty(HeightFeet))
            {
                // Analytics gets one combined string. Feet "5", inches "10" and weight "160" give
                // 5 10"/160, and blank parts leave gaps: feet "5" alone gives 5 "/.
                Analytics.AnalyticsClient.SubmitQuestionnaire(
                    QuestionnaireViewsEnum.Questionnaire_Weight.ToString(),
                    "Height/Weight",
                    !userService.JustSignedUp,
                    userService.SettingsQuestionnaire,
                    HeightFeet + " " + HeightInches + "\"/" + Weight);

                await Submit(QuestionnaireViewsEnum.Questionnaire_Genre.ToString());
            }
        }

        protected override async Task SkipHit()
        {
            // Unlike the use-plan screen, this popup is also shown from the settings
            // questionnaire; it has its own static once-per-session flag.
            if (EditProfilePictureViewModel.questionnaireSkipPopup1Seen)
                await SkipToNextQuestion();
            else
            {
                EditProfilePictureViewModel.questionnaireSkipPopup1Seen = true;
                ShowPopup = true;
            }

            // This runs after either branch, so the base skip handling also happens when only the
            // popup was shown and nothing has navigated yet.
            await base.SkipHit();
        }

        async Task SkipToNextQuestion()
        {
            // Both the direct skip and the popup's advance command run this, so each path logs the
            // skip before navigating to the genre screen.
            Analytics.AnalyticsClient.SkipQuestionnaire(
                    QuestionnaireViewsEnum.Questionnaire_Weight.ToString(),
                    "Height/Weight",
                    !userService.JustSignedUp,
                    userService.SettingsQuestionnaire);

            await NavigateAsync(QuestionnaireViewsEnum.Questionnaire_Genre.ToString());
        }
    }
}
