/*
 * Drives the goals step of the profile questionnaire. The user toggles preset goal buttons, and
 * the choices are kept as one comma-separated Goals string. Continue or Skip then moves on to the
 * status step or the personalize step. The button list is built once, when the base class raises
 * GotQuestionnaireInfo, so buttons start selected for goals already saved. The Continue colours
 * follow Goals reactively. The first skip shows a confirmation popup unless a shared static flag
 * says it was already seen, and the popup's two commands either advance or just close it.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using static velreza.Controls.QuestionaireButtons;
using velreza.Infrastructure;
using Galnovik.XamarinForms.Themes;
using Prism.Navigation;
using ReactiveUI;
using Galnovik.Services.User;
using Galnovik.Services.User.ResponseClasses;

namespace velreza.ViewModels
{
    public class Questionnaire_GoalsViewModel : EditProfileViewModel
    {
        private List<ButtonValue> buttonList;
        private bool showPopup;
        private readonly ObservableAsPropertyHelper<string> continueColor;
        private readonly ObservableAsPropertyHelper<string> continueTextColor;
        #region Constructor
        public Questionnaire_GoalsViewModel(INavigationService navigationService, IUserService userService) : base(navigationService, userService)
        {
            this.ContinueCommand = ReactiveCommand.CreateFromTask(this.Continue);
            // Each button tap arrives as a tuple of the button's value and whether the button is
            // now selected, and both parts go straight to AddGoal.
            this.ButtonCommand = ReactiveCommand.Create<(object, bool)>(x => this.AddGoal(x.Item1, x.Item2));
            this.PopupAdvanceCommand = ReactiveCommand.CreateFromTask(this.SkipToNextQuestion);
            // Declining only hides the popup and leaves the user on this step, while advancing
            // runs the same path as a direct skip.
            this.PopupDeclineCommand = ReactiveCommand.Create(() =>
            {
                this.ShowPopup = false;
            });

            // Goals is null or empty until a goal is picked, which shows the gray colour.
            // ToProperty raises ContinueColor, so the binding updates on every change of Goals.
            continueColor = this.WhenAnyValue(x => x.Goals)
                .Select(g => string.IsNullOrEmpty(g) ?
                    DarkTheme.GetColorByName("NeutralsGray1") :
                    DarkTheme.GetColorByName("PrimaryMain"))
                .ToProperty(this, nameof(ContinueColor));

            continueTextColor = this.WhenAnyValue(x => x.Goals)
                .Select(g => string.IsNullOrEmpty(g) ?
                    DarkTheme.GetColorByName("TextDarkQuaternary") :
                    DarkTheme.GetColorByName("TextLightPrimary"))
                .ToProperty(this, nameof(ContinueTextColor));

       
            // The handler subscribed here removes itself when it runs, so the presets are built on
            // the first info event only.
            GotQuestionnaireInfo += QuestionnairePresets;
        }

        #endregion

        #region Methods

        private void QuestionnairePresets(object sender, QuestionnaireInfo args)
        {
            // StartSelected uses a substring check on the comma-joined Goals, so a saved "Get
            // Stronger,De-stress" preselects those two buttons. With null Goals, every button
            // starts unselected.
            this.ButtonList = new List<ButtonValue>()
            {
                new ButtonValue
                {
                    Text = "Manage Weight",
                    Value = "Manage Weight",
                    StartSelected = this.Goals?.Contains("Manage Weight") ?? false
                },
                new ButtonValue
                {
                    Text = "Get Stronger",
                    Value = "Get Stronger",
                    StartSelected = this.Goals?.Contains("Get Stronger") ?? false
                },
                new ButtonValue
                {
                    Text = "Improve Boxing Form",
                    Value = "Improve Boxing Form",
                    StartSelected = this.Goals?.Contains("Improve Boxing Form") ?? false
                },
                new ButtonValue
                {
                    Text = "Healthy Lifestyle",
                    Value = "Healthy Lifestyle",
                    StartSelected = this.Goals?.Contains("Healthy Lifestyle") ?? false
                },
                new ButtonValue
                {
                    Text = "De-stress",
                    Value = "De-stress",
                    StartSelected = this.Goals?.Contains("De-stress") ?? false
                },
                new ButtonValue
                {
                    Text = "Have Fun",
                    Value = "Have Fun",
                    StartSelected = this.Goals?.Contains("Have Fun") ?? false
                }
            };
            this.GotQuestionnaireInfo -= this.QuestionnairePresets;
        }

        private async Task Continue()
        {
            // Nothing happens while no goal is chosen, which matches the gray Continue colour.
            if (!string.IsNullOrEmpty(this.Goals))
            {
                Analytics.AnalyticsClient.SubmitQuestionnaire("Questionnaire_Goals", "Goals", !this.userService.JustSignedUp, this.userService.SettingsQuestionnaire, this.Goals);

                // A fresh sign-up outside the settings flow goes on to the status step. Every
                // other case, including editing from settings, goes to personalize.
                if (this.userService.JustSignedUp && !this.userService.SettingsQuestionnaire)
                    await Submit("Questionnaire_Status");
                else
                    await Submit("Questionnaire_Personalize");
            }
        }

        protected override async Task SkipHit()
        {
            // The popup is skipped when editing from settings or once the flag shows it was seen.
            // The flag is a static on EditProfilePictureViewModel, so every instance shares it.
            if (userService.SettingsQuestionnaire || EditProfilePictureViewModel.questionnaireSkipPopup2Seen)
                await this.SkipToNextQuestion();
            else
            {
                EditProfilePictureViewModel.questionnaireSkipPopup2Seen = true;
                this.ShowPopup = true;
            }

            // This runs after either branch, so the base handling happens even when only the popup
            // was shown.
            await base.SkipHit();
        }

        /// <summary>
        /// Goals is kept as a comma-joined list, and values that are not strings are ignored.
        /// Adding appends: "De-stress" plus "Have Fun" gives "De-stress,Have Fun". Removing
        /// rebuilds the list without every entry equal to the goal, so removing "De-stress" from
        /// that string gives "Have Fun", and removing the last goal gives an empty string.
        /// </summary>
        private void AddGoal(object value, bool add)
        {
            var goal = value as string;
            if (goal != null)
            {
                if (add)
                {
                    if (string.IsNullOrEmpty(this.Goals))
                        this.Goals = goal;
                    else
                        this.Goals += $",{goal}";
                }
                else
                {
                    var items = this.Goals.Split(',');
                    var result = string.Empty;
                    foreach (var item in items)
                    {
                        if (item != goal)
                        {
                            // The comma goes only between kept items, so the rebuilt string never
                            // starts with a separator.
                            result += (string.IsNullOrEmpty(result) ? string.Empty : ",") + item;
                        }
                    }
                    this.Goals = result;
                }
            }
        }

        private async Task SkipToNextQuestion()
        {
            Analytics.AnalyticsClient.SkipQuestionnaire("Questionnaire_Goals", "Goals", !this.userService.JustSignedUp, this.userService.SettingsQuestionnaire);

            // Unlike Continue, only JustSignedUp picks the target here, and the settings flag does
            // not change it.
            if (this.userService.JustSignedUp)
                await this.NavigateAsync("Questionnaire_Status", null, false);
            else
                await this.NavigateAsync("Questionnaire_Personalize", null, false);
        }
        #endregion

        #region Parameters

        public override bool HasBackButton
        {
            get
            {
                return true;
            }
        }

        public override bool HasSkipButton
        {
            get
            {
                return true;
            }
        }

        public override string Title
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The list is replaced whole rather than edited, so the view gets one change notification
        /// carrying the full preset list.
        /// </summary>
        public List<ButtonValue> ButtonList
        {
            get
            {
                return this.buttonList;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref this.buttonList, value);
            }
        }

        public bool ShowPopup
        {
            get
            {
                return this.showPopup;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref this.showPopup, value);
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// The parameter is the (button value, selected) pair that the constructor unpacks for
        /// AddGoal.
        /// </summary>
        public ReactiveCommand<(object, bool), System.Reactive.Unit> ButtonCommand { get; private set; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ContinueCommand { get; private set; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> PopupAdvanceCommand { get; private set; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> PopupDeclineCommand { get; private set; }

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
