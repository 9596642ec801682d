/*
 * Shows another user's public profile, chosen by the static UUID that must be set before
 * navigating here. On each navigation a background task fetches that profile, formats its fields
 * into display strings, and fills the community challenge strip and the list of finished matches
 * that involve that user. Selecting a match loads the current user's side of it into the static
 * PlaybackService and ContentSelection state, then opens EndScreen. The follow command switches
 * between following and unfollowing, then re-reads the follower count from the server.
 */
using System;

using Galnovik.Services.User;
using Prism.Navigation;
using Galnovik.Services.Content;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Galnovik;
using System.Threading.Tasks;
using velreza.Infrastructure;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services.Gameplay;
using System.Linq;
using Serilog;
using static Galnovik.Services.Content.ContentTypes;
using static Galnovik.Api.Models.Workouts.WorkoutResult;
using velreza.Utils;
using System.Collections.Generic;
using Galnovik.Services.User.ServerResponses;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using velreza.Analytics;

namespace velreza.ViewModels
{
    public class PublicProfileViewModel : TopBarViewModelBase
    {
        readonly IUserService userService;

        public PublicProfileViewModel(INavigationService _navigation, IUserService userService) : base(_navigation)
        {
            this.userService = userService;

            // The match id arrives as a nullable int; ViewResult ignores null.
            ViewResultCommand = ReactiveCommand.CreateFromTask<int?>(ViewResult);
            ViewCommunityChallengeCommand = ReactiveCommand.CreateFromTask<CommunityChallenge>(ViewCommunityChallenge);
            FollowCommand = ReactiveCommand.CreateFromTask(FollowUser);

            // Recomputed whenever Username changes. A null or empty name gives an empty string,
            // and "Sam" gives "YOUR MATCHES WITH Sam".
            matchesWith = this.WhenAnyValue(x => x.Username)
                .Select(x => string.IsNullOrEmpty(x) ? string.Empty : "YOUR MATCHES WITH " + x)
                .ToProperty(this, nameof(MatchesWith));

            // Both handlers hang off the collection created by the field initializer, so the
            // heights follow changes to that instance only. Any item gives 32 and 160, and an
            // empty collection collapses both to 0.
            CommunityChallenges.CollectionChanged += (sender, args) => CommunityLabelHeight = (CommunityChallenges?.Count > 0) ? 32 : 0;
            CommunityChallenges.CollectionChanged += (sender, args) => CommunityScrollHeight = (CommunityChallenges?.Count > 0) ? 160 : 0;
        }

        #region States

        public override bool HasBackButton => true;

        public override string Subtitle => "PROFILE";

        /// <summary>
        /// Title has no field of its own, so the Username setter raises its change.
        /// </summary>
        public override string Title => Username;

        #endregion

        #region Actions
        public ReactiveCommand<int?, Unit> ViewResultCommand { get; private set; }
        public ReactiveCommand<CommunityChallenge, Unit> ViewCommunityChallengeCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> FollowCommand { get; private set; }
        #endregion

        #region Data
        public ImageSource ProfilePic
        {
            get => profilePic;
            set => this.RaiseAndSetIfChanged(ref profilePic, value);
        }

        public string Username
        {
            get => username;
            set
            {
                this.RaiseAndSetIfChanged(ref username, value);
                this.RaisePropertyChanged(nameof(Title));
            }
        }

        private ImageSource profilePic;
        private string username;

        private readonly ObservableAsPropertyHelper<string> matchesWith;

        public string MatchesWith => matchesWith.Value;

        public string Location
        {
            get => location;
            set => this.RaiseAndSetIfChanged(ref location, value);
        }

        public string JoinedDate
        {
            get => joinedDate;
            set => this.RaiseAndSetIfChanged(ref joinedDate, value);
        }

        public bool IsPremium
        {
            get => isPremium;
            set => this.RaiseAndSetIfChanged(ref isPremium, value);
        }

        public string LongestWeeklyStreak
        {
            get => longestWeeklyStreak;
            set => this.RaiseAndSetIfChanged(ref longestWeeklyStreak, value);
        }

        public string TopActivity
        {
            get => topActivity;
            set => this.RaiseAndSetIfChanged(ref topActivity, value);
        }

        public string TotalPunchesEver
        {
            get => totalPunchesEver;
            set => this.RaiseAndSetIfChanged(ref totalPunchesEver, value);
        }

        public string TopGenre
        {
            get => topGenre;
            set => this.RaiseAndSetIfChanged(ref topGenre, value);
        }

        public int Followers
        {
            get => followers;
            set => this.RaiseAndSetIfChanged(ref followers, value);
        }

        public int Following
        {
            get => following;
            set => this.RaiseAndSetIfChanged(ref following, value);
        }

        public ObservableCollection<Match> Matches
        {
            get => matches;
            set => this.RaiseAndSetIfChanged(ref matches, value);
        }

        /// <summary>
        /// Read live from the signed-in account each time it is evaluated, with no change
        /// notification.
        /// </summary>
        public string YourName => userService.Account.CurrentUser.DisplayName;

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

        public string MatchWins
        {
            get => matchWins;
            set => this.RaiseAndSetIfChanged(ref matchWins, value);
        }

        public string LeaderboardTopTens
        {
            get => leaderboardTopTens;
            set => this.RaiseAndSetIfChanged(ref leaderboardTopTens, value);
        }

        public ObservableCollection<CommunityChallenge> CommunityChallenges
        {
            get => communityChallenges;
            set => this.RaiseAndSetIfChanged(ref communityChallenges, value);
        }

        public int CommunityLabelHeight
        {
            get => communityLabelHeight;
            set => this.RaiseAndSetIfChanged(ref communityLabelHeight, value);
        }

        public int CommunityScrollHeight
        {
            get => communityScrollHeight;
            set => this.RaiseAndSetIfChanged(ref communityScrollHeight, value);
        }

        public bool DoYouFollowThem
        {
            get => doYouFollowThem;
            set => this.RaiseAndSetIfChanged(ref doYouFollowThem, value);
        }

        public bool DoTheyFollowYou
        {
            get => doTheyFollowYou;
            set => this.RaiseAndSetIfChanged(ref doTheyFollowYou, value);
        }

        private string location;
        private string joinedDate;
        private bool isPremium;
        private string longestWeeklyStreak;
        private string topActivity;
        private string totalPunchesEver;
        private string topGenre;
        private int followers;
        private int following;

        /// <summary>
        /// Static, so it is shared by every instance and must be assigned before the page is shown.
        /// A null or empty value makes OnNavigatedTo skip loading entirely.
        /// </summary>
        public static string UUID;

        private ObservableCollection<Match> matches = new ObservableCollection<Match>();

        /// <summary>
        /// Start empty so the win labels show nothing until the load task formats them.
        /// </summary>
        private string yourWins = string.Empty;
        private string theirWins = string.Empty;
        private string matchWins;

        private string leaderboardTopTens;

        private ObservableCollection<CommunityChallenge> communityChallenges = new ObservableCollection<CommunityChallenge>();
        private int communityLabelHeight;
        private int communityScrollHeight;

        private bool doYouFollowThem;
        private bool doTheyFollowYou;

        #endregion


        #region Loading
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // Reset on every visit; ViewResult sets it again just before opening EndScreen.
            PlaybackService.TappedPastResultType = string.Empty;

            if (string.IsNullOrEmpty(UUID)) return;

            // The task is discarded, so this method returns before the profile arrives. Scalar
            // properties are set from the worker thread, while collection changes are marshalled
            // to the main thread explicitly.
            _ = Task.Run(async () =>
            {
                var profile = await userService.WorkoutHistory.GetProfile(false, UUID);

                ProfilePic = (ImageSource)profile.userInfo.profileImage;
                Username = profile.userInfo.displayName;
                Location = profile.userInfo.location;
                IsPremium = profile.userInfo.isPremium;
                // The date is formatted as an abbreviated month, a period, and a four-digit year.
                JoinedDate = $"Joined {profile.userInfo.joinedDate.ToString("MMM. yyyy")}";
                // The plural suffix is dropped only for exactly 1. A streak of 1 gives "1 Week",
                // 12 gives "12 Weeks", and 1200 gives "1,200 Weeks" under the culture's group
                // separator. Missing metrics give "0 Weeks".
                LongestWeeklyStreak = profile.metrics == null ? "0 Weeks" : $"{profile.metrics.longestWeeklyStreak:n0} Week{(profile.metrics.longestWeeklyStreak == 1 ? string.Empty : "s")}";
                // Only the first top activity is shown. A missing or empty list shows "None".
                TopActivity = profile.topActivities == null || profile.topActivities.Count == 0 ? "None" : ContentTypes.ToString(profile.topActivities[0].WorkoutType, false);
                TotalPunchesEver = profile.metrics == null ? "0" : profile.metrics.totalPunchesThrown.ToString("N0");
                // Only the first genre's name is shown; a null or empty list gives "None".
                TopGenre = profile.mostPlayedGenres == null ? "None" : profile.mostPlayedGenres.Count > 0 ? profile.mostPlayedGenres[0].name : "None";
                // The current user follows them when the user's Uuid appears in the profile's
                // FollowedBy list. They follow the current user when it appears in the profile's
                // Following list.
                Followers = profile.followLists.FollowedBy.Count;
                DoYouFollowThem = profile.followLists.FollowedBy.FindIndex(x => x.uuid == userService.Account.CurrentUser.Uuid) != -1 ? true : false;
                Following = profile.followLists.Following.Count;
                DoTheyFollowYou = profile.followLists.Following.FindIndex(x => x.uuid == userService.Account.CurrentUser.Uuid) != -1 ? true : false;

                // A missing challenges block or a null total both fall back to "0".
                MatchWins = profile.challenges?.totalWins?.ToString() ?? "0";
                LeaderboardTopTens = profile.metrics?.topTenLeaderboards?.ToString("n0") ?? "0";

                // Cleared even when the new profile has no challenges, so a previously viewed
                // profile's entries never linger.
                await Device.InvokeOnMainThreadAsync(() => CommunityChallenges.Clear());
                if (profile?.challenges?.communityChallenges != null && profile.challenges.communityChallenges.Count > 0)
                {
                    // Two separate copies are made: CCList is trimmed for the strip, while
                    // ViewingHistory keeps the full list, marked not tappable.
                    List<CommunityChallenge> CCList = new List<CommunityChallenge>(profile.challenges.communityChallenges);
                    userService.WorkoutHistory.ViewingHistory = new CommunityChallengeHistory
                    {
                        tappable = false,
                        list = new List<CommunityChallenge>(profile.challenges.communityChallenges)
                    };
                    // With 14 challenges, RemoveRange(9, 5) keeps the first nine, and a tile
                    // carrying the full-history image is appended, giving 10 items. Nine or fewer
                    // are shown unchanged.
                    if (CCList.Count > 9)
                    {
                        CCList.RemoveRange(9, CCList.Count - 9);
                        CCList.Add(new CommunityChallenge()
                        {
                            ImageSrc = FileImageSource.FromFile(LBImage.Get("Challenges.FullChallengeHistory.png"))
                        });
                    }
                    await CommunityChallenges.AddRangeMainThread(CCList);
                }

                // Set on the static Match field before any fetched match is added to Matches.
                Match.currentUserId = userService.Account.CurrentUser.Uuid;

                // Only matches in the ClosedFinalResults status are requested; the Where below
                // keeps those that involve the viewed UUID.
                var matchesResponse = await userService.WorkoutHistory.GetMatches(null, null, false, new List<ChallengeStatus>() { ChallengeStatus.ClosedFinalResults });

                await Device.InvokeOnMainThreadAsync(() => Matches.Clear());
                if (matchesResponse?.challenges?.Count > 0)
                {
                    await Matches.AddRangeMainThread(matchesResponse.challenges.Where(x => x.Involves(UUID)));
                }

                // These locals shadow the string fields of the same names. The properties below
                // receive the formatted text, so 1 gives "1 Win" and 0 gives "0 Wins".
                int yourWins = profile.challenges?.myWins ?? 0;
                int theirWins = profile.challenges?.theirWins ?? 0;

                YourWins = $"{yourWins:n0} Win{(yourWins == 1 ? string.Empty : "s")}";
                TheirWins = $"{theirWins:n0} Win{(theirWins == 1 ? string.Empty : "s")}";
            });
        }
        #endregion

        #region Private
        /// <summary>
        /// Looks up the match with this id in Matches. If the current user is the challenged party
        /// it takes challengedWorkoutId, otherwise challengerWorkoutId. That result is fetched and
        /// copied into the static SessionResult and HistorySong that EndScreen is opened with.
        /// </summary>
        async private Task ViewResult(int? id)
        {
            if (!id.HasValue) return;

            foreach (var match in Matches)
            {
                if (match.id == id.Value)
                {
                    try
                    {
                        // A match with no workout id for the chosen side falls through to the
                        // return without navigating.
                        int? result = match.challengedUuid == userService.Account.CurrentUser.Uuid ? match.challengedWorkoutId : match.challengerWorkoutId;
                        if (result.HasValue)
                        {
                            var historyEntry = await userService.WorkoutHistory.GetResultByID(result.Value, false);
                            PlaybackService.currentMatch = match;
                            PlaybackService.currentResult = new SessionResult
                            {
                                PunchCount = historyEntry.PunchesHit,
                                BestStreak = historyEntry.MaxCombo,
                                Score = historyEntry.Score,
                                AverageForceRating = historyEntry.ForceRating,
                                Velocity = historyEntry.Velocity,
                                SongNoteCount = historyEntry.PunchesTotal,
                                PlaytimeSeconds = historyEntry.PlayTimeSeconds,
                                Difficulty = historyEntry.difficulty.Value,
                                PersonalBest = historyEntry.isPersonalBest,
                                SocialImages = historyEntry.socialImages,
                                ResultId = historyEntry.workoutId
                            };
                            ContentSelection.HistorySong = new Infrastructure.SongSelection
                            {
                                Track = new Content
                                {
                                    WorkoutType = historyEntry.WorkoutType,
                                    Name = historyEntry.displayName,
                                    Artist = historyEntry.WorkoutType == WorkoutTypes.Boxing ? historyEntry.artistName : historyEntry.trainerName,
                                    ImageURL = historyEntry.imageUrl,
                                    Id = historyEntry.contentId,
                                    Favorite = userService.Preferences.CheckFavorite(historyEntry.WorkoutType, historyEntry.contentId)
                                },
                                Difficulty = historyEntry.difficulty.Value
                            };
                            PlaybackService.TappedPastResultType = historyEntry.type;
                            await NavigateAsync("EndScreen");
                        }
                        // The method stops at the first match with the id, whether or not it
                        // navigated. Only an exception lets the loop go on to a later match with
                        // the same id.
                        return;
                    }
                    catch (Exception e)
                    {
                        // The failure is only logged and no navigation happens; this includes a
                        // null difficulty, whose Value access throws.
                        Log.Error(e, e.Message);
                    }
                }
            }
        }

        async private Task ViewCommunityChallenge(CommunityChallenge challenge)
        {
            // Any challenge whose ImageSrc is not a string opens the history page, including the
            // appended full-history tile.
            if (!(challenge.ImageSrc is string))
            {
                await NavigateAsync("CommunityChallengeHistory");
            }
        }

        /// <summary>
        /// Chooses unfollow or follow from the current flag and then flips the flag without
        /// inspecting the response. It reports the response's list counts to analytics, using -1
        /// when either is missing. It then re-fetches the profile for the new follower count.
        /// </summary>
        async private Task FollowUser()
        {
            FollowResponse response = null;
            if (DoYouFollowThem)
            {
                response = await userService.Account.UnFollowUser(UUID);
            }
            else
            {
                response = await userService.Account.FollowUser(UUID);
            }
            DoYouFollowThem = !DoYouFollowThem;

            AnalyticsClient.FollowedUser(DoYouFollowThem, "PublicProfile", "PublicProfile", UUID, null, null, response?.FollowedBy?.Count ?? -1, response?.Following?.Count ?? -1);

            // The follower count comes from a fresh server read rather than from a local increment
            // or decrement.
            var profile = await userService.WorkoutHistory.GetProfile(false, UUID);
            Followers = profile.followLists.FollowedBy.Count;
        }
        #endregion
    }
}
