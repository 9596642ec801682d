/*
 * Displays one workout result as a card, hiding or showing its sections according to the entry's
 * workout type. Three bindable properties drive it: ResultEntry fills the labels, while
 * DeleteCommand and TapCommand wire the buttons. Each change callback copies the new value
 * straight into named XAML elements. Both the ResultEntry and command callbacks set the buttons'
 * CommandParameter from the current entry, so the card works whichever property is bound first.
 */
using System.Windows.Input;
using velreza.Infrastructure;
using Galnovik.Services.Content;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProfileResult : Frame
    {
        public ProfileResult()
        {
            InitializeComponent();

            // DeviceType is read once here, so it must already be set when the card is built.
            // Otherwise the force caption stays as written in XAML.
            if (Galnovik.Api.Client.ApiClientBase.DeviceType == Galnovik.Api.Models.Workouts.DeviceType.Vitality)
            {
                freestyleAvgForceUnit.Text = "VELOCITY (MPH)";
            }
        }

        public ResultEntry ResultEntry
        {
            get => (ResultEntry)GetValue(ResultEntryProperty);
            set => SetValue(ResultEntryProperty, value);
        }

        /// <summary>
        /// A null newValue is ignored, so clearing the binding leaves the previous entry's text and
        /// visibility on screen.
        /// </summary>
        private static void ResultEntryPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is ProfileResult control && newValue != null)
            {
                var value = (ResultEntry)newValue;

                // Workout types not listed below keep whatever section visibility the card already
                // had.
                switch (value.WorkoutType)
                {
                    case ContentTypes.WorkoutTypes.Default:
                    case ContentTypes.WorkoutTypes.Endless:
                    case ContentTypes.WorkoutTypes.EvenMore:
                        control.workoutStats.IsVisible = true;
                        control.workoutCompletedLayout.IsVisible = false;
                        control.trackNameAndArtistLayout.IsVisible = true;
                        control.freestyleLayout.IsVisible = false;
                        control.difficultyBubble.IsVisible = true;

                        // Only these three types pass their type to the difficulty bubble. The
                        // Difficulty value further down is still set for every type.
                        control.difficultyBubble.WorkoutType = value.WorkoutType;
                        break;
                    case ContentTypes.WorkoutTypes.Boss:
                        control.workoutStats.IsVisible = false;
                        control.workoutCompletedLayout.IsVisible = true;
                        control.trackNameAndArtistLayout.IsVisible = true;
                        control.freestyleLayout.IsVisible = false;
                        control.difficultyBubble.IsVisible = false;
                        break;
                    case ContentTypes.WorkoutTypes.Freestyle:
                        control.workoutStats.IsVisible = false;
                        control.workoutCompletedLayout.IsVisible = false;
                        control.trackNameAndArtistLayout.IsVisible = false;
                        control.freestyleLayout.IsVisible = true;
                        control.difficultyBubble.IsVisible = false;
                        break;
                }

                control.albumArt.Source = value.ImageSrc;
                control.dateLabel.Text = value.Date;
                control.titleLabel.Text = value.TrackName;
                control.artistLabel.Text = value.TrackArtist;
                control.timeLabel.Text = value.PlayTime;
                control.freestyleTimeLabel.Text = value.PlayTime;

                control.scoreLabel.Text = value.Score;
                // "n0" adds group separators and drops decimals per the current culture, so 1234
                // punches shows as "1,234" in en-US.
                control.goodHitsLabel.Text = value.Punches.ToString("n0");

                control.freestylePunchesLabel.Text = value.Punches.ToString("n0");
                control.freestyleAvgPPMLabel.Text = value.PPM.ToString("n0");
                
                control.freestyleStreakLabel.Text = value.Streak.ToString("n0");
                control.personalBestBanner.IsVisible = value.IsPersonalBest;

                // A null Mode leaves the label text null rather than throwing.
                control.modeLabel.Text = value.Mode?.ToUpper();
                control.difficultyBubble.Difficulty = value.Difficulty;

                // Matches the constructor's caption choice: Vitality shows velocity, any other
                // device shows force rating. "n1" renders 12.345 as "12.3".
                if (Galnovik.Api.Client.ApiClientBase.DeviceType == Galnovik.Api.Models.Workouts.DeviceType.Vitality)
                {
                    control.freestyleAvgForceLabel.Text = value.Velocity.ToString("n1");
                }
                else
                {
                    control.freestyleAvgForceLabel.Text = value.ForceRating.ToString("n1");
                }

                // By the time this callback runs, the property already holds newValue, so
                // ResultEntry here is the new entry.
                control.deleteButton.CommandParameter = control.ResultEntry.WorkoutID;

                control.tapButton.CommandParameter = control.ResultEntry;
                control.tapButton2.CommandParameter = control.ResultEntry;
            }
        }

        public ICommand DeleteCommand
        {
            get => (ICommand)GetValue(DeleteCommandProperty);
            set => SetValue(DeleteCommandProperty, value);
        }

        /// <summary>
        /// Setting the command also refreshes the parameter. If no entry is bound yet, the
        /// parameter stays null until ResultEntry arrives.
        /// </summary>
        private static void DeleteCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is ProfileResult control && newValue != null)
            {
                control.deleteButton.Command = (ICommand)newValue;
                control.deleteButton.CommandParameter = control.ResultEntry?.WorkoutID;
            }
        }

        public ICommand TapCommand
        {
            get => (ICommand)GetValue(TapCommandProperty);
            set => SetValue(TapCommandProperty, value);
        }

        /// <summary>
        /// Both tap buttons share one command and pass the whole entry, so tapping either area
        /// behaves the same.
        /// </summary>
        private static void TapCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is ProfileResult control && newValue != null)
            {
                control.tapButton.Command = (ICommand)newValue;
                control.tapButton.CommandParameter = control.ResultEntry;
                control.tapButton2.Command = (ICommand)newValue;
                control.tapButton2.CommandParameter = control.ResultEntry;
            }
        }
    }
}
