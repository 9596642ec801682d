/*
 * Drives the music-taste question, the one multi-select screen here: toggling any of twelve genre
 * buttons adds or removes that name in the inherited Music string, which holds the chosen genres
 * joined by commas. Continue records the string and submits to Questionnaire_Experience, and
 * skipping leads to the same screen, possibly after a popup. The buttons are built once on the
 * first GotQuestionnaireInfo event, and genres found in the saved Music value start selected.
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
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace velreza.ViewModels
{
    public class Questionnaire_GenreViewModel : EditProfileViewModel
    {
        private List<ButtonValue> buttonList;
        private bool showPopup;

        public Questionnaire_GenreViewModel(INavigationService navigationService, IUserService userService) : base(navigationService, userService)
        {
            ContinueCommand = ReactiveCommand.CreateFromTask(Continue);
            ButtonCommand = ReactiveCommand.Create<(object value, bool add)>(x => AddGenre(x.value, x.add));
            PopupAdvanceCommand = ReactiveCommand.CreateFromTask(SkipToNextQuestion);
            PopupDeclineCommand = ReactiveCommand.Create(() => { ShowPopup = false; });

            // The Continue colors depend only on whether Music is empty; removing the last genre
            // leaves an empty string, which turns them gray again.
            continueColor = this.WhenAnyValue(x => x.Music).Select(g => string.IsNullOrEmpty(g) ? DarkTheme.GetColorByName("NeutralsGray1") : DarkTheme.GetColorByName("PrimaryMain")).ToProperty(this, nameof(ContinueColor));
            continueTextColor = this.WhenAnyValue(x => x.Music).Select(g => string.IsNullOrEmpty(g) ? DarkTheme.GetColorByName("TextDarkQuaternary") : DarkTheme.GetColorByName("TextLightPrimary")).ToProperty(this, nameof(ContinueTextColor));

            GotQuestionnaireInfo += QuestionnairePresets;
        }

        private void QuestionnairePresets(object sender, QuestionnaireInfo args)
        {
            // Most genres use a substring test on the whole Music string. That works because none
            // of those names occurs inside another listed name.
            ButtonList = new List<ButtonValue>
            {
                new ButtonValue { Text = "Country", Value = "Country", StartSelected = Music?.Contains("Country") ?? false },
                new ButtonValue { Text = "Classic Rock", Value = "Classic Rock", StartSelected = Music?.Contains("Classic Rock") ?? false },
                new ButtonValue { Text = "Electronic", Value = "Electronic", StartSelected = Music?.Contains("Electronic") ?? false },
                new ButtonValue { Text = "Hip Hop", Value = "Hip Hop", StartSelected = Music?.Contains("Hip Hop") ?? false },
                new ButtonValue { Text = "Instrumental", Value = "Instrumental", StartSelected = Music?.Contains("Instrumental") ?? false },
                new ButtonValue { Text = "Latin", Value = "Latin", StartSelected = Music?.Contains("Latin") ?? false },
                new ButtonValue { Text = "Mix Tape", Value = "Mix Tape", StartSelected = Music?.Contains("Mix Tape") ?? false },
                new ButtonValue { Text = "Oldies", Value = "Oldies", StartSelected = Music?.Contains("Oldies") ?? false },
                new ButtonValue { Text = "Pop", Value = "Pop", StartSelected = Music?.Contains("Pop") ?? false },
                new ButtonValue { Text = "R&B", Value = "R&B", StartSelected = Music?.Contains("R&B") ?? false },
                new ButtonValue { Text = "Rock", Value = "Rock", StartSelected = Music != null && MusicContains("Rock") },
                new ButtonValue { Text = "Other", Value = "Other", StartSelected = Music?.Contains("Other") ?? false }
            };

            // Removing the handler stops later events from rebuilding the list on this instance.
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
            // An empty string left after deselecting every genre counts as no answer.
            if (!string.IsNullOrEmpty(Music))
            {
                AnalyticsClient.SubmitQuestionnaire(nameof(Questionnaire_Genre), "Music Tastes", !userService.JustSignedUp, userService.SettingsQuestionnaire, Music);

                await Submit(nameof(Questionnaire_Experience));
            }
        }

        protected override async Task SkipHit()
        {
            // The static popup2 flag is shared with the experience question, so the popup shows at
            // most once across both questions and never in the settings questionnaire.
            if (userService.SettingsQuestionnaire || EditProfilePictureViewModel.questionnaireSkipPopup2Seen)
                await SkipToNextQuestion();
            else
            {
                EditProfilePictureViewModel.questionnaireSkipPopup2Seen = true;
                ShowPopup = true;
            }
            await base.SkipHit();
        }

        void AddGenre(object value, bool add)
        {
            // Values that are not strings are ignored for both select and deselect.
            if (value is string genre)
            {
                if (add)
                {
                    // Appends with a leading comma unless Music is empty; for example, selecting
                    // "Pop" and then "Latin" gives "Pop,Latin".
                    if (string.IsNullOrEmpty(Music))
                        Music = $"{genre}";
                    else
                        Music += $",{genre}";
                }
                else
                {
                    // Rebuilds the list without any item that exactly equals the genre, putting
                    // commas only between kept items. For example, "Pop,Rock,Latin" minus "Rock"
                    // gives "Pop,Latin", and removing the only genre gives an empty string.
                    var oldMusic = Music.Split(',');
                    string newMusic = string.Empty;
                    foreach (var music in oldMusic)
                        if (music != genre)
                            newMusic += (string.IsNullOrEmpty(newMusic) ? string.Empty : ",") + music;

                    Music = newMusic;
                }
            }
        }

        async Task SkipToNextQuestion()
        {
            AnalyticsClient.SkipQuestionnaire(nameof(Questionnaire_Genre), "Music Tastes", !userService.JustSignedUp, userService.SettingsQuestionnaire);

            await NavigateAsync(nameof(Questionnaire_Experience));
        }

        /// <summary>
        /// Compares the genre exactly, with case, against each comma-separated item. It is used for
        /// Rock, where a substring test would also match "Classic Rock".
        /// </summary>
        bool MusicContains(string genre)
        {
            var musicList = Music.Split(',');
            foreach (var music in musicList)
                if (music == genre)
                    return true;

            return false;
        }
    }
}
