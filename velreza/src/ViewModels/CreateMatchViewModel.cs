/*
 * Lets the user pick people they follow and send each of them a 1v1 match against the current
 * workout result. The constructor fixes which song is shown, wires the commands, derives the
 * continue button colours from ContinueText, and starts BuildList, which fills Following from the
 * account service without being awaited. FollowUser and UnfollowUser do not change follows; they
 * toggle a listed user's selection, add or remove them in toChallenge and rewrite ContinueText.
 * ContinueText acts as the screen's state: text containing "Send" lets Advance run, and once
 * Advance sets "Matches Sent!" further selection changes are ignored. Advance sends one
 * create-match request per selected user with the current result id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Galnovik;
using Galnovik.Services.Content;
using static Galnovik.Services.Content.ContentTypes;
using Galnovik.Services.User;
using velreza.Analytics;
using velreza.Infrastructure;
using Galnovik.XamarinForms.Themes;
using Prism.Navigation;
using ReactiveUI;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace velreza.ViewModels
{
    public class CreateMatchViewModel : TopBarViewModelBase
    {
        private readonly IUserService userService;
        private readonly IContentService contentService;
        /// <summary>
        /// Chosen once in the constructor; the track details on this page come from it, while the
        /// favorite state reads CurrentSong.
        /// </summary>
        private readonly SongSelection nextContentOnCreated;
        /// <summary>
        /// Replaced by a label with a count once the following list has loaded.
        /// </summary>
        private List<string> leaderboardTabText = new List<string>()
        {
            "FOLLOWING"
        };
        private ObservableCollection<UserListItem> following = new ObservableCollection<UserListItem>();
        private bool? isFavorite;
        private bool showExplainer;
        private string continueText = "Select Fighters";
        /// <summary>
        /// Users selected for a match, in tap order; its count drives the button text and the
        /// analytics event.
        /// </summary>
        private List<UserListItem> toChallenge = new List<UserListItem>();
        /// <summary>
        /// Both colours are derived from ContinueText and switch to the highlighted pair whenever
        /// the text contains "Send".
        /// </summary>
        private readonly ObservableAsPropertyHelper<string> continueTextColor;
        private readonly ObservableAsPropertyHelper<string> continueColor;

        public CreateMatchViewModel(
            INavigationService navigationService,
            IContentService contentService,
            IUserService userService
        ) : base(navigationService)
        {
            this.userService = userService;
            this.contentService = contentService;
            // Prefers the history song whenever one is set and it differs from the current one, so
            // a result opened from history is shown instead of whatever is playing.
            nextContentOnCreated = ContentSelection.HistorySong != null &&
                                   ContentSelection.CurrentSong != ContentSelection.HistorySong
                ? ContentSelection.HistorySong
                : ContentSelection.CurrentSong;
            
            FollowCommand = ReactiveCommand.Create<string>(FollowUser);
            UnfollowCommand = ReactiveCommand.Create<string>(UnfollowUser);
            PublicProfileCommand = ReactiveCommand.CreateFromTask<string>(GoToPublicProfile);
            // The service calls back with the updated item, and its Favorite flag is copied into
            // IsFavorite to refresh the button.
            FavoriteCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await contentService.FavoriteWorkout(
                    userService, 
                    item => IsFavorite = item.Favorite
                );
            });

            // Read from CurrentSong, not nextContentOnCreated, so when a history song is shown
            // this reflects the current song instead.
            IsFavorite = ContentSelection.CurrentSong?.Track?.Favorite;
            AdvanceCommand = ReactiveCommand.CreateFromTask(Advance);
            
            continueTextColor = this.WhenAnyValue(x => x.ContinueText)
                .Select(text =>
                    text.Contains("Send")
                        ? DarkTheme.GetColorByName("TextLightPrimary")
                        : DarkTheme.GetColorByName("TextDarkQuaternary")
                ).ToProperty(this, nameof(ContinueTextColor));
            
            continueColor = this.WhenAnyValue(x => x.ContinueText)
                .Select(text =>
                    text.Contains("Send")
                        ? DarkTheme.GetColorByName("PrimaryMain")
                        : DarkTheme.GetColorByName("NeutralsGray1")
                ).ToProperty(this, nameof(ContinueColor));
            
            // Not awaited, so the constructor returns before the list is filled.
            BuildList();
        }

        public override string Title => nextContentOnCreated?.Track?.PageTitle;
        public override string Subtitle => "Challenge";
        public override bool HasBackButton => true;
        
        public ImageSource TrackArt => nextContentOnCreated?.Track?.GetImage();
        public string TrackArtist => nextContentOnCreated?.Track.Artist;
        public string TrackName => nextContentOnCreated?.Track.Name;
        public WorkoutTypes WorkoutType => nextContentOnCreated?.Track.WorkoutType ?? WorkoutTypes.None;
        /// <summary>
        /// Prefers the current result's playtime over the track length and falls back to 0 seconds;
        /// a 95-second result is passed as 95 whatever the track length.
        /// </summary>
        public string TrackTime => TimeDisplay.SecondsToClockString(PlaybackService.currentResult?.PlaytimeSeconds ??
                                                                    nextContentOnCreated?.Track?.LengthSeconds ?? 0);

        /// <summary>
        /// Same fallback order as TrackTime: result, then selected song, then 0, so the value is
        /// never null despite the nullable type.
        /// </summary>
        public int? Difficulty => PlaybackService.currentResult?.Difficulty ?? nextContentOnCreated?.Difficulty ?? 0;
        /// <summary>
        /// Null when there is no current result, in which case Advance sends 0 as the challenger
        /// workout id.
        /// </summary>
        public int? ResultId => PlaybackService.currentResult?.ResultId;
        public int? Score => PlaybackService.currentResult?.Score;

        public bool? IsFavorite
        {
            get => isFavorite;
            set => this.RaiseAndSetIfChanged(ref isFavorite, value);
        }

        /// <summary>
        /// Depends only on CurrentSong's workout type; any other type, or a missing track, hides
        /// the button.
        /// </summary>
        public bool HasFavoriteButton =>
            ContentSelection.CurrentSong?.Track?.WorkoutType == WorkoutTypes.Strikes ||
            ContentSelection.CurrentSong?.Track?.WorkoutType == WorkoutTypes.Boxing ||
            ContentSelection.CurrentSong?.Track?.WorkoutType == WorkoutTypes.Liteboxing ||
            ContentSelection.CurrentSong?.Track?.WorkoutType == WorkoutTypes.Song;
        
        public string UserDisplayName => userService.Account.CurrentUser.DisplayName;
        public int ShowTab => 1;

        public bool ShowExplainer
        {
            get => showExplainer;
            set => this.RaiseAndSetIfChanged(ref showExplainer, value);
        }

        public ObservableCollection<UserListItem> Following
        {
            get => following;
            set => this.RaiseAndSetIfChanged(ref following, value);
        }

        /// <summary>
        /// Async void: it runs unobserved from the constructor, so an exception from the following
        /// lookup is caught here and the list is left as it is.
        /// </summary>
        private async void BuildList()
        {
            try
            {
                // ConfigureAwait(false) lets the rest run off the UI thread, which is why the
                // collection changes below are sent back to the main thread.
                var following = await userService.Account.GetUserFollowingFollowedBy()
                    .ConfigureAwait(false);

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // Cleared first so a repeated build does not duplicate entries; every user
                    // starts unselected.
                    Following.Clear();
                    foreach (var userData in following.Following)
                        Following.Add(new UserListItem
                        {
                            uuid = userData.uuid,
                            displayName = userData.displayName,
                            imageUrl = userData.imageUrl,
                            isFollowing = false
                        });
                });

                // The n0 format adds group separators, so 1234 people become "FOLLOWING (1,234)"
                // under an en-US culture.
                LeaderboardTabText = new List<string>()
                {
                    $"FOLLOWING ({following.Following.Count:n0})",
                };
                
                // The explainer shows when the user follows nobody or when it has not yet been
                // marked as shown; Advance is what marks it shown.
                if (Following.Count == 0 || !userService.Preferences.GetPromptShown("1v1MatchExplainer"))
                    ShowExplainer = true;
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, e.Message);
            }
        }

        public List<string> LeaderboardTabText
        {
            get => leaderboardTabText;
            set => this.RaiseAndSetIfChanged(ref leaderboardTabText, value);
        }

        public string ContinueText
        {
            get => continueText;
            set => this.RaiseAndSetIfChanged(ref continueText, value);
        }

        public string ContinueTextColor => continueTextColor.Value;
        public string ContinueColor => continueColor.Value;

        public ReactiveCommand<string, Unit> FollowCommand { get; set; }
        public ReactiveCommand<string, Unit> UnfollowCommand { get; set; }
        public ReactiveCommand<string, Unit> PublicProfileCommand { get; set; }
        public ReactiveCommand<Unit, Unit> FavoriteCommand { get; set; }
        public ReactiveCommand<Unit, Unit> AdvanceCommand { get; set; }

        private async Task GoToPublicProfile(string uuid)
        {
            // Tapping your own entry does nothing.
            if (uuid == userService.Account.CurrentUser.Uuid)
                return;

            // The profile page reads its target from this static field, so it is set before
            // navigating.
            ViewModels.PublicProfileViewModel.UUID = uuid;
            await NavigateAsync("PublicProfile", null, false);
        }

        private void FollowUser(string uuid)
        {
            // Selection is frozen once the matches have been sent.
            if (ContinueText == "Matches Sent!")
                return;
            
            foreach (var user in Following)
                if (user.uuid == uuid)
                {
                    // Stops at the first entry with this uuid.
                    user.isFollowing = true;
                    toChallenge.Add(user);
                    UpdateButtonText();
                    return;
                }
        }

        private void UnfollowUser(string uuid)
        {
            if (ContinueText == "Matches Sent!")
                return;
            
            foreach (var user in Following)
                if (user.uuid == uuid)
                {
                    user.isFollowing = false;
                    // Remove drops only the first occurrence of this item in the list.
                    toChallenge.Remove(user);
                    UpdateButtonText();
                    return;
                }
        }

        private void UpdateButtonText()
        {
            // For example, 0 selected gives "Select Fighters", 1 gives "Send 1 Match" and 3 gives
            // "Send 3 Matches".
            if (toChallenge.Count == 0)
                ContinueText = "Select Fighters";
            else
                ContinueText = $"Send {toChallenge.Count:n0} Match{(toChallenge.Count > 1 ? "es" : "")}";
        }

        public async Task Advance()
        {
            // Runs only while a selection is pending; "Matches Sent!" does not contain "Send", so
            // later taps return here.
            if (!ContinueText.Contains("Send"))
                return;
            
            // Set before the requests so that a second tap, or any selection change, is ignored
            // while they are in flight.
            ContinueText = "Matches Sent!";
            AnalyticsClient.HitSendMatches(toChallenge.Count);
            userService.Preferences.SetPromptShown("1v1MatchExplainer");
            foreach (var toChallengeUser in toChallenge)
            {
                // Requests are awaited one at a time, in the order users were selected.
                await userService.WorkoutHistory.CreateNewMatch(new CreateMatchRequest
                {
                    challengedUuid = toChallengeUser.uuid,
                    challengerWorkoutId = ResultId.GetValueOrDefault()
                });
            }
        }
    }
}
