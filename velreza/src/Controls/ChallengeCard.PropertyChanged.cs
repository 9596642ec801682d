namespace velreza.Controls
{
    public partial class ChallengeCard : global::Xamarin.Forms.Frame
    {
        /// <summary>
        /// Named elements of the card's markup. Each stays null until InitializeComponent assigns
        /// it.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Galnovik.XamarinForms.Components.Circle newChallengeDot;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Image albumArt;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Label workoutTitle;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Label workoutArtist;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Galnovik.XamarinForms.Components.Circle difficultyDot;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Label difficultyLabel;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Grid userGridActive;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Image profilePic;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Label username;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Label location;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Label score;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Grid userGridCompleted;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Label challengerUsername;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Forms9Patch.Label challengedUsername;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Forms9Patch.Label challengerScore;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Label challengedScore;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::velreza.Controls.SVGImage challengerTrophy;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::velreza.Controls.SVGImage challengedTrophy;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Galnovik.XamarinForms.Components.Circle challengerRing;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Image challengerImage;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Galnovik.XamarinForms.Components.Circle challengedRing;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Image challengedImage;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::velreza.Controls.SVGImage tieIcon;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Label completedDate;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Label daysLeft;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Button cardButton;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Grid buttonsGrid;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Galnovik.XamarinForms.Components.PillButton declineButton;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Galnovik.XamarinForms.Components.PillButton viewMatchButton;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        global::Xamarin.Forms.Button viewResultButton;

        /// <summary>
        /// Every change handler below dereferences the named elements, so this must run before any
        /// of them fires.
        /// </summary>
        public ChallengeCard() => InitializeComponent();
        /// <summary>
        /// Switches between the active and completed layouts. Each element is on in exactly one of
        /// the two states. A null value throws when it is unboxed to bool.
        /// </summary>
        private static void CompletedPropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            // A direct cast throws on any other type, so the null check only skips a null
            // bindable.
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                var completed = (bool)newValue;
                control.userGridActive.IsVisible = !completed;
                control.userGridCompleted.IsVisible = completed;
                control.buttonsGrid.IsVisible = !completed;
                control.daysLeft.IsVisible = !completed;
                control.viewResultButton.IsVisible = completed;
            }
        }

        private static void ChallengeIdPropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                // The same id goes to all four buttons, so whichever command fires gets the
                // challenge id as its parameter.
                var id = (int?)newValue;
                control.declineButton.CommandParameter = id;
                control.viewMatchButton.CommandParameter = id;
                control.cardButton.CommandParameter = id;
                control.viewResultButton.CommandParameter = id;
            }

        }

        private static void ChallengedIsWinnerPropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                // Null means a tie. Only the tie icon is shown, and the colours, rings and
                // trophies keep whatever an earlier winner value set.
                var challengedIsWinner = (bool?)newValue;
                if (challengedIsWinner.HasValue)
                {
                    // The winner's side gets the primary colour and a filled ring and the loser's
                    // side gets silver and a transparent ring. Exactly one trophy is shown.
                    control.challengerUsername.TextColor = challengedIsWinner.Value ? Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("TertiarySilverLight") : Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("PrimaryMain");
                    control.challengerScore.TextColor = challengedIsWinner.Value ? Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("TertiarySilverLight") : Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("PrimaryMain");
                    control.challengerRing.BackgroundColor = challengedIsWinner.Value ? Xamarin.Forms.Color.Transparent : Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("PrimaryMain");
                    control.challengerTrophy.IsVisible = !challengedIsWinner.Value;
                    control.challengedUsername.TextColor = challengedIsWinner.Value ? Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("PrimaryMain") : Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("TertiarySilverLight");
                    control.challengedScore.TextColor = challengedIsWinner.Value ? Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("PrimaryMain") : Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("TertiarySilverLight");
                    control.challengedRing.BackgroundColor = challengedIsWinner.Value ? Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("PrimaryMain") : Xamarin.Forms.Color.Transparent;
                    control.challengedTrophy.IsVisible = challengedIsWinner.Value;
                    control.tieIcon.IsVisible = false;
                }
                else
                {
                    control.tieIcon.IsVisible = true;
                }
            }
        }

        private static void AlbumArtPropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                control.albumArt.Source = (Xamarin.Forms.ImageSource)newValue;
            }

        }

        private static void WorkoutTitlePropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                control.workoutTitle.Text = (string)newValue;
            }

        }

        private static void WorkoutArtistPropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                control.workoutArtist.Text = (string)newValue;
            }

        }

        private static void ChallengerProfilePicturePropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                // The challenger picture feeds both layouts: profilePic in the active grid and
                // challengerImage in the completed one.
                var image = (Xamarin.Forms.ImageSource)newValue;
                control.profilePic.Source = image;
                control.challengerImage.Source = image;
            }

        }

        private static void ChallengedProfilePicturePropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                control.challengedImage.Source = (Xamarin.Forms.ImageSource)newValue;
            }

        }

        private static void ChallengerUsernamePropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                // The challenger name likewise appears in both layouts.
                var text = (string)newValue;
                control.username.Text = text;
                control.challengerUsername.Text = text;
                // This mirrors the rule in LocationPropertyChanged, so the row span is right
                // whichever property is set last. With no location, the name spans four rows and
                // fills the space.
                if (string.IsNullOrEmpty(control.Location))
                {
                    Xamarin.Forms.Grid.SetRowSpan(control.username, 4);
                }
                else
                {
                    Xamarin.Forms.Grid.SetRowSpan(control.username, 1);
                }
            }

        }

        private static void ChallengedUsernamePropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                control.challengedUsername.Text = (string)newValue;
            }

        }

        private static void LocationPropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                var text = (string)newValue;
                control.location.Text = text;
                // An empty or null location lets the username span four rows. Otherwise the name
                // keeps one row and the location sits below it.
                if (string.IsNullOrEmpty(text))
                {
                    Xamarin.Forms.Grid.SetRowSpan(control.username, 4);
                }
                else
                {
                    Xamarin.Forms.Grid.SetRowSpan(control.username, 1);
                }
            }

        }

        private static void ChallengerScorePropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                // A null score shows as 0. "n0" adds group separators with no decimals in the
                // current culture, e.g. 12345 gives "12,345" under en-US.
                var score = ((int?)newValue).HasValue ? ((int?)newValue).Value : 0;
                control.score.Text = score.ToString("n0");
                control.challengerScore.Text = score.ToString("n0");
            }

        }

        private static void ChallengedScorePropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                // Same null and format rule as the challenger score.
                var score = ((int?)newValue).HasValue ? ((int?)newValue).Value : 0;
                control.challengedScore.Text = score.ToString("n0");
            }

        }

        private static void IsNewPropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                control.newChallengeDot.IsVisible = (bool)newValue;
            }

        }

        private static void ContentTypePropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                // The label wording depends on both ContentType and Difficulty. Both handlers
                // recompute it, so the order they are set in does not matter. With no difficulty,
                // or a value other than 0, 1 or 2, the label is left as it was.
                var difficulty = control.Difficulty;
                if (difficulty.HasValue)
                {
                    switch (difficulty.GetValueOrDefault())
                    {
                        case 0:
                            // "SONG_CONTENT" gets the EASY/MEDIUM/HARD wording. Any other content
                            // type, null included, gets BEGINNER/INTERMEDIATE/ADVANCED.
                            control.difficultyLabel.Text = (string)newValue == "SONG_CONTENT" ? "EASY" : "BEGINNER";
                            break;
                        case 1:
                            control.difficultyLabel.Text = (string)newValue == "SONG_CONTENT" ? "MEDIUM" : "INTERMEDIATE";
                            break;
                        case 2:
                            control.difficultyLabel.Text = (string)newValue == "SONG_CONTENT" ? "HARD" : "ADVANCED";
                            break;
                    }
                }
            }

        }

        private static void DifficultyPropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                var difficulty = (int?)newValue;
                // Null hides the dot and clears the label. Values other than 0, 1 or 2 leave both
                // unchanged.
                if (!difficulty.HasValue)
                {
                    control.difficultyDot.IsVisible = false;
                    control.difficultyLabel.Text = string.Empty;
                    return;
                }
                if (difficulty == 0)
                {
                    control.difficultyDot.IsVisible = true;
                    control.difficultyDot.BackgroundColor = Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("DifficultyBeginner");
                    control.difficultyLabel.Text = control.ContentType == "SONG_CONTENT" ? "EASY" : "BEGINNER";
                }
                else if (difficulty == 1)
                {
                    control.difficultyDot.IsVisible = true;
                    control.difficultyDot.BackgroundColor = Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("DifficultyIntermediate");
                    control.difficultyLabel.Text = control.ContentType == "SONG_CONTENT" ? "MEDIUM" : "INTERMEDIATE";
                }
                else if (difficulty == 2)
                {
                    control.difficultyDot.IsVisible = true;
                    control.difficultyDot.BackgroundColor = Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("DifficultyAdvanced");
                    control.difficultyLabel.Text = control.ContentType == "SONG_CONTENT" ? "HARD" : "ADVANCED";
                }
            }

        }

        private static void DaysLeftPropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                // Null leaves the previous text in place.
                var daysLeft = (global::System.TimeSpan?)newValue;
                if (daysLeft.HasValue)
                {
                    var diff = daysLeft.Value;
                    // Spans under one day are shown in whole hours, e.g. 5h30m gives "5 HOURS
                    // LEFT" and 40 minutes gives "<1 HOUR LEFT". Longer spans drop the hours, e.g.
                    // 1 day 20 hours gives "1 DAY LEFT".
                    if (diff.Days < 1)
                    {
                        switch (diff.Hours)
                        {
                            case 0:
                                control.daysLeft.Text = $"<1 HOUR LEFT";
                                break;
                            case 1:
                                control.daysLeft.Text = $"1 HOUR LEFT";
                                break;
                            default:
                                control.daysLeft.Text = $"{diff.Hours} HOURS LEFT";
                                break;
                        }
                    }
                    else
                    {
                        // The plural "S" is dropped only for exactly one day.
                        control.daysLeft.Text = $"{diff.Days} DAY{(diff.Days == 1 ? string.Empty : "S")} LEFT";
                    }
                }
            }

        }

        private static void DeclineCommandPropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                control.declineButton.Command = (global::System.Windows.Input.ICommand)newValue;
            }

        }

        private static void ViewMatchCommandPropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                // The card's own button and the view-match button run the same command, so tapping
                // anywhere on an active card acts like view match.
                control.viewMatchButton.Command = (global::System.Windows.Input.ICommand)newValue;
                control.cardButton.Command = (global::System.Windows.Input.ICommand)newValue;
            }

        }

        private static void ViewResultCommandPropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                control.viewResultButton.Command = (global::System.Windows.Input.ICommand)newValue;
            }

        }

        private static void CompletedDatePropertyChanged(global::Xamarin.Forms.BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ChallengeCard)bindable;
            if (control != null)
            {
                var date = (global::System.DateTime?)newValue;
                if (date.HasValue)
                {
                    // "d" is the short date pattern of the current culture. A null date leaves the
                    // previous text.
                    control.completedDate.Text = $"Completed • {date.Value.ToString("d")}";
                }
            }

        }
    }
}
