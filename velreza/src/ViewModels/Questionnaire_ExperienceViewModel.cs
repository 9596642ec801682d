/*
 * Drives the boxing-experience question: the user picks one of four levels, numbered 0 to 3, and
 * the choice is stored in the inherited BoxingExperience. Continue records the choice, sets a
 * starting difficulty and submits on to Questionnaire_UsePlan. The button list is built once, when
 * the base raises GotQuestionnaireInfo, so a previously saved answer starts selected. Skipping
 * either goes straight on or first shows a popup, whose advance command performs the same skip.
 */
using Galnovik.Services.User;
using Galnovik.Services.User.ResponseClasses;
using static velreza.Controls.QuestionaireButtons;
using velreza.Views;
using velreza.Analytics;
using Galnovik.XamarinForms.Themes;
using Prism.Navigation;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace velreza.ViewModels
{
    public class Questionnaire_ExperienceViewModel : EditProfileViewModel
    {
        private List<ButtonValue> buttonList;
        private bool showPopup;

        public Questionnaire_ExperienceViewModel(INavigationService navigationService, IUserService userService) : base(navigationService, userService)
        {
            ContinueCommand = ReactiveCommand.CreateFromTask(Continue);
            ButtonCommand = ReactiveCommand.Create<(object value, bool add)>(x => AddExperience(x.value, x.add));
            PopupAdvanceCommand = ReactiveCommand.CreateFromTask(SkipToNextQuestion);
            PopupDeclineCommand = ReactiveCommand.Create(() => { ShowPopup = false; });

            // The Continue button is gray while no level is chosen (BoxingExperience is null) and
            // switches to primary colors once one is chosen; ContinueTextColor below follows the
            // same rule.
            continueColor = this.WhenAnyValue(x => x.BoxingExperience).Select(experience => experience == null ? DarkTheme.GetColorByName("NeutralsGray1") : DarkTheme.GetColorByName("PrimaryMain")).ToProperty(this, nameof(ContinueColor));
            continueTextColor = this.WhenAnyValue(x => x.BoxingExperience).Select(experience => experience == null ? DarkTheme.GetColorByName("TextDarkQuaternary") : DarkTheme.GetColorByName("TextLightPrimary")).ToProperty(this, nameof(ContinueTextColor));

            GotQuestionnaireInfo += QuestionnairePresets;
        }

        private void QuestionnairePresets(object sender, QuestionnaireInfo args)
        {
            // StartSelected compares each button against the current BoxingExperience, so a saved
            // answer of 2 preselects the intermediate button.
            ButtonList = new List<ButtonValue>
            {
                new ButtonValue { Text = "I’ve never boxed before.", Value = 0, StartSelected = BoxingExperience == 0 },
                new ButtonValue { Text = "I’ve boxed a few times, but I’m still a beginner.", Value = 1, StartSelected = BoxingExperience == 1 },
                new ButtonValue { Text = "I have some experience. I’m an intermediate.", Value = 2, StartSelected = BoxingExperience == 2 },
                new ButtonValue { Text = "I’ve sparred before. I’m an advanced boxer.", Value = 3, StartSelected = BoxingExperience == 3 },
            };

            // Removing the handler means the list is built only on the first GotQuestionnaireInfo
            // raised for this instance.
            GotQuestionnaireInfo -= QuestionnairePresets;
        }

        public override bool HasBackButton => true;

        public override bool HasSkipButton => true;

        public override string Title => string.Empty;

        public List<ButtonValue> ButtonList { get => buttonList; set => this.RaiseAndSetIfChanged(ref buttonList, value); }

        public bool ShowPopup { get => showPopup; set => this.RaiseAndSetIfChanged(ref showPopup, value); }

        public ReactiveCommand<(object value, bool add), Unit> ButtonCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> ContinueCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> PopupAdvanceCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> PopupDeclineCommand { get; private set; }

        readonly ObservableAsPropertyHelper<string> continueColor;
        public string ContinueColor => continueColor.Value;

        readonly ObservableAsPropertyHelper<string> continueTextColor;
        public string ContinueTextColor => continueTextColor.Value;

        async Task Continue()
        {
            // Nothing happens while no level is selected, which matches the gray Continue color.
            if (BoxingExperience != null)
            {
                AnalyticsClient.SubmitQuestionnaire(nameof(Questionnaire_Experience), "Boxing Experience", !userService.JustSignedUp, userService.SettingsQuestionnaire, BoxingExperience);

                // Maps the four levels onto two difficulties: 0 or 1 give 0, and 2 or 3 give 1.
                // For example, an intermediate answer (2) starts at difficulty 1.
                userService.Preferences.LastDifficulty = BoxingExperience > 1 ? 1 : 0;

                await Submit(nameof(Questionnaire_UsePlan));
            }
        }

        protected override async Task SkipHit()
        {
            // The popup never appears in the settings questionnaire. Otherwise it appears once,
            // because the flag is a static on EditProfilePictureViewModel that the genre question
            // also sets, so seeing the popup there suppresses it here.
            if (userService.SettingsQuestionnaire || EditProfilePictureViewModel.questionnaireSkipPopup2Seen)
                await SkipToNextQuestion();
            else
            {
                EditProfilePictureViewModel.questionnaireSkipPopup2Seen = true;
                ShowPopup = true;
            }

            // This runs after either branch, so the base skip handling also happens when only the
            // popup was shown.
            await base.SkipHit();
        }

        void AddExperience(object value, bool add)
        {
            // A deselect clears the answer whatever value it carries; a select whose value is not
            // an int is ignored.
            if (add)
            {
                if (value is int experience)
                    BoxingExperience = experience;
            }
            else
                BoxingExperience = null;
        }

        async Task SkipToNextQuestion()
        {
            AnalyticsClient.SkipQuestionnaire(nameof(Questionnaire_Experience), "Boxing Experience", !userService.JustSignedUp, userService.SettingsQuestionnaire);

            await NavigateAsync(nameof(Questionnaire_UsePlan));
        }
    }
}
