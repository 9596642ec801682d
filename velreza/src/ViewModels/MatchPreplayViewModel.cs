/*
 * Shows the pre-match screen for a challenge, reading names, images and the score to beat from
 * PlaybackService.currentMatch and the difficulty bubble from ContentSelection.CurrentSong. The
 * win/loss record against the challenger is fetched in the background after construction and fills
 * YourWins and TheirWins when it arrives. Until then, both strings stay empty.
 */
using Galnovik;
using Galnovik.Services.Content;
using Galnovik.Services.User;
using Galnovik.XamarinForms.Themes;
using velreza.Infrastructure;
using Prism.Navigation;
using ReactiveUI;
using System;
using Xamarin.Forms;
using Galnovik.Services.HeadUnit;
using System.Threading.Tasks;

namespace velreza.ViewModels
{
    public class MatchPreplayViewModel : DifficultySelectViewModel
    {
        private string yourWins = string.Empty;
        private string theirWins = string.Empty;

        public MatchPreplayViewModel(INavigationService _navigation, IContentService contentService, IUserService userService, IBluetoothService headUnitService) : base(_navigation, contentService, userService, headUnitService)
        {
            // Update Win history as not to block animation
            Task.Run(async () =>
            {
                // The record is looked up by the challenger's UUID on a thread-pool thread.
                var result = await userService.WorkoutHistory.GetWinLossRecord(PlaybackService.currentMatch.challengerUuid);
                // The properties raise change notifications for bindings, so they are set on the
                // main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Counts are formatted with group separators and pluralised, so 1 gives "1
                    // Win", 0 gives "0 Wins" and 1200 gives "1,200 Wins" under an English culture.
                    YourWins = string.Format("{0:n0} Win{1}", result.YourWins, result.YourWins == 1 ? string.Empty : "s");
                    TheirWins = string.Format("{0:n0} Win{1}", result.TheirWins, result.TheirWins == 1 ? string.Empty : "s");
                });
            });
        }

        public ImageSource ChallengerImage => PlaybackService.currentMatch.challengerProfileImage;

        public ImageSource ChallengedImage => PlaybackService.currentMatch.challengedProfileImage;
        
        public string ChallengerName => PlaybackService.currentMatch.challengerDisplayName;

        public string ChallengedName => PlaybackService.currentMatch.challengedDisplayName;

        /// <summary>
        /// A missing challenger score is shown as "0".
        /// </summary>
        public string ScoreToBeat => PlaybackService.currentMatch.challengerScore?.ToString("n0") ?? "0";

        public string YourWins
        {
            get => yourWins;
            set => this.RaiseAndSetIfChanged(ref yourWins, value);
        }

        public string TheirWins
        {
            get => theirWins;
            set => this.RaiseAndSetIfChanged(ref theirWins, value);
        }

        /// <summary>
        /// When no song is selected, the default difficulty and the PunchTrack workout type are
        /// used instead.
        /// </summary>
        public string DifficultyBubbleText 
            => ContentSelection.WordFromDifficulty(ContentSelection.CurrentSong?.Difficulty ?? default, ContentSelection.CurrentSong?.Track?.WorkoutType ?? Galnovik.Services.Content.ContentTypes.WorkoutTypes.PunchTrack, true);

        public Color DifficultyBubbleColor => DarkTheme.ColorFromDifficulty(ContentSelection.CurrentSong?.Difficulty ?? default);
    }
}
