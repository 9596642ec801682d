/*
 * Drives one questionnaire step that asks how often the user will use the device, and keeps the
 * answer in the inherited UsePlan. The four answer buttons are built once, when
 * GotQuestionnaireInfo is raised, so their preselection reflects whatever UsePlan holds at that
 * moment. Selecting a button sets UsePlan and clearing one sets it to null, which recolors the
 * continue button. Continue records analytics and submits only when an answer exists. Skipping
 * goes straight to the goals step, or first shows a popup whose advance command performs the same
 * skip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using static velreza.Controls.QuestionaireButtons;
using velreza.Infrastructure;
using velreza.Views;
using Galnovik.Services.User;
using Galnovik.Services.User.ResponseClasses;
using Galnovik.XamarinForms.Themes;
using Prism.Navigation;
using ReactiveUI;

namespace velreza.ViewModels
{
    public class Questionnaire_UsePlanViewModel : EditProfileViewModel
    {
        List<ButtonValue> buttonList;
        bool showPopup;

        readonly ObservableAsPropertyHelper<string> continueColor;
        readonly ObservableAsPropertyHelper<string> continueTextColor;

        public Questionnaire_UsePlanViewModel(INavigationService navigationService, IUserService userService) : base(navigationService, userService)
        {
            ContinueCommand = ReactiveCommand.CreateFromTask(Continue);
            // The tuple carries the tapped button's Value and whether the button was selected
            // (true) or deselected (false).
            ButtonCommand = ReactiveCommand.Create<(object value, bool add)>(x => { AddUsePlan(x.value, x.add); });
            PopupAdvanceCommand = ReactiveCommand.CreateFromTask(SkipToNextQuestion);
            PopupDeclineCommand = ReactiveCommand.Create(() => { ShowPopup = false; });

            // Continue looks greyed out while UsePlan is null and switches to primary colors once
            // any answer is chosen; continueTextColor follows the same rule.
            continueColor = this.WhenAnyValue(x => x.UsePlan)
                                     .Select(plan => !plan.HasValue
                                                     ? DarkTheme.GetColorByName("NeutralsGray1")
                                                     : DarkTheme.GetColorByName("PrimaryMain"))
                                     .ToProperty(this, nameof(ContinueColor));

            continueTextColor = this.WhenAnyValue(x => x.UsePlan)
                                        .Select(plan => !plan.HasValue
                                                        ? DarkTheme.GetColorByName("TextDarkQuaternary")
                                                        : DarkTheme.GetColorByName("TextLightPrimary"))
                                        .ToProperty(this, nameof(ContinueTextColor));

            // Waiting for the questionnaire info lets StartSelected compare against the loaded
            // UsePlan instead of an unset one.
            GotQuestionnaireInfo += QuestionnairePresets;
        }

        void QuestionnairePresets(object sender, QuestionnaireInfo args)
        {
            // Values 0 to 3 map to the four frequency bands, so a stored UsePlan of 1 preselects
            // "2-3x per week" and a null UsePlan preselects none.
            ButtonList = new()
            {
                new ButtonValue()
                {
                    Text = "1x per week",
                    Value = 0,
                    StartSelected = UsePlan == 0,
                },
                new ButtonValue()
                {
                    Text = "2-3x per week",
                    Value = 1,
                    StartSelected = UsePlan == 1,
                },
                new ButtonValue()
                {
                    Text = "4-5x per week",
                    Value = 2,
                    StartSelected = UsePlan == 2,
                },
                new ButtonValue()
                {
                    Text = "6+ per week",
                    Value = 3,
                    StartSelected = UsePlan == 3
                }
            };

            // The handler removes itself, so the list is built only on the first
            // GotQuestionnaireInfo and later events leave the current buttons alone.
            GotQuestionnaireInfo -= QuestionnairePresets;
        }

        public override bool HasBackButton => true;
        public override bool HasSkipButton => true;

        public override string Title => string.Empty;

        /// <summary>
        /// The wording is "plan" for someone who just signed up and "aim" otherwise.
        /// </summary>
        public string Question => "How often do you " + (userService.JustSignedUp ? "plan" : "aim") + " to use your Galnovik?";

        public List<ButtonValue> ButtonList
        {
            get { return buttonList; }
            set { this.RaiseAndSetIfChanged(ref buttonList, value); }
        }

        public bool ShowPopup
        {
            get { return showPopup; }
            set { this.RaiseAndSetIfChanged(ref showPopup, value); }
        }

        public ReactiveCommand<(object value, bool add), Unit> ButtonCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> ContinueCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> PopupAdvanceCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> PopupDeclineCommand { get; private set; }

        public string ContinueColor => continueColor.Value;
        public string ContinueTextColor => continueTextColor.Value;

        async Task Continue()
        {
            await Task.CompletedTask;

            // With no answer, Continue does nothing; the grey color is only a visual hint, and the
            // command itself stays enabled.
            if (UsePlan.HasValue)
            {
                Analytics.AnalyticsClient.SubmitQuestionnaire(
                    QuestionnaireViewsEnum.Questionnaire_UsePlan.ToString(),
                    "Use Plan",
                    !userService.JustSignedUp,
                    userService.SettingsQuestionnaire,
                    UsePlan);

                // Submit is given the name of the next step, the goals question.
                await Submit(QuestionnaireViewsEnum.Questionnaire_Goals.ToString());
            }
        }

        protected override async Task SkipHit()
        {
            // The popup is bypassed in the settings flow, or once the static flag on
            // EditProfilePictureViewModel is set; because the flag is set before the popup is
            // shown, a later skip from this page goes straight on.
            if (userService.SettingsQuestionnaire || EditProfilePictureViewModel.questionnaireSkipPopup2Seen)
                await SkipToNextQuestion();
            else
            {
                EditProfilePictureViewModel.questionnaireSkipPopup2Seen = true;
                ShowPopup = true;
            }

            // base.SkipHit runs after both branches, whether the page navigated or showed the
            // popup.
            await base.SkipHit();
        }

        void AddUsePlan(object value, bool add)
        {
            // Deselecting clears UsePlan whichever value is passed; selecting stores only int
            // values, so a non-int value leaves UsePlan unchanged.
            if (add)
            {
                if (value is int PlanValue)
                    UsePlan = PlanValue;
            }
            else
                UsePlan = null;
        }

        /// <summary>
        /// Shared by the direct skip path and PopupAdvanceCommand: it logs the skip and navigates
        /// to goals without submitting an answer.
        /// </summary>
        async Task SkipToNextQuestion()
        {
            Analytics.AnalyticsClient.SkipQuestionnaire(
                    QuestionnaireViewsEnum.Questionnaire_UsePlan.ToString(),
                    "Use Plan",
                    !userService.JustSignedUp,
                    userService.SettingsQuestionnaire);

            await NavigateAsync(QuestionnaireViewsEnum.Questionnaire_Goals.ToString());
        }
    }
}
