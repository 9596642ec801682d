/*
 * Drives the gender question: the user picks Male, Female or Non-Binary, and that exact string is
 * stored in the inherited Gender. Continue records the answer and submits. The next screen depends
 * on whether weight and height are already filled in, so a profile missing either goes to
 * Questionnaire_Weight before the music question. The buttons are built once from the saved Gender
 * on the first GotQuestionnaireInfo event, and skipping goes through a popup shown only the first
 * time.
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
    public class Questionnaire_GenderViewModel : EditProfileViewModel
    {
        private List<ButtonValue> buttonList;
        private bool showPopup;

        public Questionnaire_GenderViewModel(INavigationService navigationService, IUserService userService) : base(navigationService, userService)
        {
            ContinueCommand = ReactiveCommand.CreateFromTask(Continue);
            ButtonCommand = ReactiveCommand.Create<(object value, bool add)>(x => SetGender(x.value, x.add));
            PopupAdvanceCommand = ReactiveCommand.CreateFromTask(SkipToNextQuestion);
            PopupDeclineCommand = ReactiveCommand.Create(() => { ShowPopup = false; });

            // A null or empty Gender gives the gray Continue colors; any chosen value switches
            // them to primary colors.
            continueColor = this.WhenAnyValue(x => x.Gender).Select(g => string.IsNullOrEmpty(g) ? DarkTheme.GetColorByName("NeutralsGray1") : DarkTheme.GetColorByName("PrimaryMain")).ToProperty(this, nameof(ContinueColor));
            continueTextColor = this.WhenAnyValue(x => x.Gender).Select(g => string.IsNullOrEmpty(g) ? DarkTheme.GetColorByName("TextDarkQuaternary") : DarkTheme.GetColorByName("TextLightPrimary")).ToProperty(this, nameof(ContinueTextColor));

            GotQuestionnaireInfo += QuestionnairePresets;
        }

        private void QuestionnairePresets(object sender, QuestionnaireInfo args)
        {
            // Button values are the exact strings stored in Gender, so StartSelected uses an exact
            // match, and a saved value outside these three preselects no button.
            ButtonList = new List<ButtonValue>
            {
                new ButtonValue { Text = "Male", Value = "Male", StartSelected = Gender == "Male" },
                new ButtonValue { Text = "Female", Value = "Female", StartSelected = Gender == "Female"},
                new ButtonValue { Text = "Non-Binary", Value = "Non-Binary", StartSelected = Gender == "Non-Binary"},
            };

            // Removing the handler limits the build to the first event raised for this instance.
            GotQuestionnaireInfo -= QuestionnairePresets;
        }

        public override bool HasBackButton => true;

        public override bool HasSkipButton => true;

        public override string Title => string.Empty;

        protected override bool ForceUpdateInfo => true;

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
            // Continue does nothing until a gender is chosen.
            if (!string.IsNullOrEmpty(Gender))
            {
                AnalyticsClient.SubmitQuestionnaire(nameof(Questionnaire_Gender), "Gender", !userService.JustSignedUp, userService.SettingsQuestionnaire, Gender);

                await Submit(ScreenToGoTo());
            }
        }

        protected override async Task SkipHit()
        {
            // Unlike the later questions, this one checks no SettingsQuestionnaire flag and uses
            // its own static popup1 flag, so the popup shows only while that flag is still false.
            if (EditProfilePictureViewModel.questionnaireSkipPopup1Seen)
                await SkipToNextQuestion();
            else
            {
                EditProfilePictureViewModel.questionnaireSkipPopup1Seen = true;
                ShowPopup = true;
            }

            await base.SkipHit();
        }

        /// <summary>
        /// Deselecting clears Gender to null regardless of the value; a select whose value is not a
        /// string is ignored.
        /// </summary>
        void SetGender(object value, bool setValue)
        {
            if (setValue)
            {
                if (value is string gender)
                    Gender = gender;
            }
            else
                Gender = null;
        }

        async Task SkipToNextQuestion()
        {
            AnalyticsClient.SkipQuestionnaire(nameof(Questionnaire_Gender), "Gender", !userService.JustSignedUp, userService.SettingsQuestionnaire);

            await NavigateAsync(ScreenToGoTo());
        }

        string ScreenToGoTo()
        {
            // A blank Weight or a blank HeightFeet sends the user to the weight screen. For
            // example, Weight "150" with HeightFeet empty still goes there; only when both are
            // filled does the flow go to Questionnaire_Genre.
            if (string.IsNullOrWhiteSpace(Weight) || string.IsNullOrWhiteSpace(HeightFeet))
                return nameof(Questionnaire_Weight);
            
            return nameof(Questionnaire_Genre);
        }
    }
}
