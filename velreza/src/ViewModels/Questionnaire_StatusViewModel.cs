/*
 * Runs the Galnovik status question. The constructor builds three fixed options and wires
 * ButtonCommand to set or clear a single nullable status, and it derives the Continue button
 * colours reactively from that status. Continue submits and moves to Personalize only when a
 * status is set. Skip shows a confirmation popup: its advance command logs the skip and navigates
 * to Personalize, and its decline command only hides it. Unlike the Goals screen, neither path
 * branches on the sign-up or settings flags.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using static velreza.Controls.QuestionaireButtons;
using Galnovik.XamarinForms.Themes;
using Prism.Navigation;
using ReactiveUI;
using Galnovik.Services.User;

namespace velreza.ViewModels
{
    /// <summary>
    /// Status screen: GalnovikStatus holds the chosen option's Value (0, 1 or 2), or null when
    /// nothing is selected.
    /// </summary>
    public class Questionnaire_StatusViewModel : EditProfileViewModel
    {
        private List<ButtonValue> buttonList;
        private bool showPopup;
        /// <summary>
        /// WhenAnyValue emits the current status when it is subscribed, so both colour properties
        /// have a value as soon as the constructor finishes.
        /// </summary>
        private readonly ObservableAsPropertyHelper<string> continueColor;
        private readonly ObservableAsPropertyHelper<string> continueTextColor;

        #region Constructor
        public Questionnaire_StatusViewModel(INavigationService navigationService, IUserService userService) : base(navigationService, userService)
        {
            this.ContinueCommand = ReactiveCommand.CreateFromTask(this.Continue);
            // In the tuple, Item1 is the tapped button's Value and Item2 tells whether that button
            // is now selected.
            this.ButtonCommand = ReactiveCommand.Create<(object,bool)>(x => this.AddUsePlan(x.Item1, x.Item2));
            this.PopupAdvanceCommand = ReactiveCommand.CreateFromTask(this.SkipToNextQuestion);
            // Decline only hides the popup, so no analytics is sent and the user stays on this
            // screen.
            this.PopupDeclineCommand = ReactiveCommand.Create(() =>
                {
                    this.ShowPopup = false;
                });

            // The button colours follow HasValue, so a status of 0 still counts as answered.
            continueColor = this.WhenAnyValue(x => x.GalnovikStatus)
                .Select(status => !status.HasValue ?
                    DarkTheme.GetColorByName("NeutralsGray1") :
                    DarkTheme.GetColorByName("PrimaryMain"))
                .ToProperty(this, nameof(ContinueColor));

            continueTextColor = this.WhenAnyValue(x => x.GalnovikStatus)
                .Select(status => !status.HasValue ?
                                        DarkTheme.GetColorByName("TextDarkQuaternary") :
                                        DarkTheme.GetColorByName("TextLightPrimary"))
                .ToProperty(this, nameof(ContinueTextColor));

            // The options are built in the constructor and set no StartSelected, unlike the Goals
            // presets that wait for questionnaire info.
            this.ButtonList = new List<ButtonValue>()
            {
                new ButtonValue
                {
                    // The Values are boxed ints, which AddUsePlan's type test needs; an option
                    // whose Value had another type could never be selected.
                    Text = "I have my Galnovik and am ready to get started",
                    Value = 0
                },
                new ButtonValue
                {
                    Text = "I am waiting for my Galnovik to arrive",
                    Value = 1
                },
                new ButtonValue
                {
                    Text = "I have not ordered my Galnovik yet",
                    Value = 2
                }
            };
        }

        #endregion

        #region Methods

        private async Task Continue()
        {
            // While no status is set, the command completes without sending analytics or
            // navigating.
            if (this.GalnovikStatus.HasValue)
            {
                // The nullable status is passed as it is, so choosing the first option submits 0.
                Analytics.AnalyticsClient.SubmitQuestionnaire("Questionnaire_Status", "Galnovik Status", !this.userService.JustSignedUp, this.userService.SettingsQuestionnaire, this.GalnovikStatus);

                await Submit("Questionnaire_Personalize");
            }
        }

        protected override async Task SkipHit()
        {
            // The popup is shown on every skip, without the seen-once flag used by the Goals
            // screen.
            this.ShowPopup = true;
            // The base handler runs straight after the popup is shown, before the user has chosen
            // advance or decline.
            await base.SkipHit();
        }

        private void AddUsePlan(object value, bool add)
        {
            if (add)
            {
                // A value that is not an int is ignored when selecting; deselecting any button
                // clears the status.
                if (value is int)
                {
                    int val = (int)value;
                    this.GalnovikStatus = val;
                }
            }
            else
            {
                // Only one status is kept at a time, so deselecting clears it whichever button
                // sent the event.
                this.GalnovikStatus = null;
            }
        }

        private async Task SkipToNextQuestion()
        {
            // Skip analytics is sent only when the user confirms through the popup, not when the
            // popup is first shown.
            Analytics.AnalyticsClient.SkipQuestionnaire("Questionnaire_Status", "Galnovik Status", !this.userService.JustSignedUp, this.userService.SettingsQuestionnaire);

            // This goes through NavigateAsync rather than Submit, so a skip leaves the status out
            // of the Submit path.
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

        public List<ButtonValue> ButtonList
        {
            get
            {
                return this.buttonList;
            }
            set
            {
                // RaiseAndSetIfChanged raises a change only when a different list instance is
                // assigned, so changes inside the list raise nothing.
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
                // SkipHit sets this to true, and PopupDeclineCommand sets it back to false.
                this.RaiseAndSetIfChanged(ref this.showPopup, value);
            }
        }

        #endregion

        #region Commands

        public ReactiveCommand<(object,bool), System.Reactive.Unit> ButtonCommand { get; private set; }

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
