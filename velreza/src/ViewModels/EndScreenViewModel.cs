/*
 * Drives the results screen shown after a workout. The constructor reads shared playback and
 * selection state (PlaybackService, ContentSelection) to fill the stats, decide whether a playlist
 * or round continues, and start background work for suggestions, leaderboards and a match win
 * record. Layout values come from ReactiveUI WhenAnyValue pipelines exposed through ToProperty
 * helpers, so setting a backing property such as MidPlaylist or ShowSuggestedWorkouts updates the
 * heights and visibility bound to it. When more tracks are queued, a timer calls Advance, which
 * routes to device selection, a premium blocker, GoBack or LoadTrack; LoadTrack fetches notes and
 * either navigates to a playback page or uploads the notes to the head unit first. GoBack and
 * OnNavigatedFrom reset the shared static state that the constructor consumed.
 */
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Reactive;
using Xamarin.Forms;
using Prism.Navigation;
using ReactiveUI;
using velreza.Infrastructure;
using Galnovik;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.HeadUnit.Data;
using Galnovik.Services;
using Galnovik.Services.User;
using Galnovik.XamarinForms.Themes;
using Galnovik.Api.Client;
using Galnovik.Api.Models.Workouts;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Reactive.Linq;
using NAudio.Wave;
using System.Linq;
using Galnovik.Services.User.ServerResponses;
using static Galnovik.Services.User.WorkoutHistory;
using static Galnovik.Services.Content.ContentTypes;
using static Galnovik.Services.Content.ContentExtensions;
using System.Reactive.Subjects;
using System.Reactive.Concurrency;
using Serilog;
using System.Reactive.Disposables;
using Plugin.SimpleAudioPlayer;

namespace velreza.ViewModels
{
	public partial class EndScreenViewModel : TopBarViewModelBase
	{
		private readonly IUserService userService;
		private readonly Galnovik.Services.Content.IContentService contentService;
		private readonly IBluetoothService headUnitService;
		/// <summary>
		/// Static, so it is shared by every instance; it is written only through the
		/// ViewingPastResult property, which also updates ContentSelection.HistorySong.
		/// </summary>
		private static string viewingPastResult = string.Empty;
		private bool notVideo;
		/// <summary>
		/// Mirrors the user preference EndScreenGoodHitsFraction; ToggleGoodHitsFractionPercent
		/// flips the preference and copies it back here.
		/// </summary>
		private bool goodHitsFraction;
		private int? difficulty;
		private string trackTime;
		private bool personalBest;
		private int punchCount;
		/// <summary>
		/// Backing field of SongNoteCount, which is set from Result.SongNoteCount.
		/// </summary>
		private int totalPunchCount;
		private int currentStreak;
		private int bestStreak;
		private float forceRating;
		private float velocity;
		private string score;
		private string ppm;
		private string suggestionTitle;
		private Galnovik.Services.Content.Content suggestedContent1;
		private Galnovik.Services.Content.Content suggestedContent2;
		private bool? isFavorite;
		private List<string> leaderboardTabText;
		private List<ICommand> leaderboardTabCommands;
		private bool showPlayAgainButton;
		/// <summary>
		/// Backing field of MidPlaylist; it gates most commands and picks between the proceed row
		/// and the share/play/match row.
		/// </summary>
		private PlaylistState midPlaylist;
		private readonly ObservableAsPropertyHelper<double> proceedHeight;
		private readonly ObservableAsPropertyHelper<double> sharePlayMatchHeight;
		private bool countingDown;
		/// <summary>
		/// Number of suggestions found: 0 collapses both suggestion rows, "Up Next" gives 1, and a
		/// normal suggestion pass gives 2.
		/// </summary>
		private int showSuggestedWorkouts;
		private List<LeaderboardUser> displayLeaderboard;
		private List<LeaderboardUser> allLeaderboard;
		private List<LeaderboardUser> followOnlyLeaderboard;
		private bool isTutorialTrack;
		private readonly ObservableAsPropertyHelper<bool> showLeaderboard;
		private readonly ObservableAsPropertyHelper<bool> showInDepthLeaderboard;
		private readonly ObservableAsPropertyHelper<GridLength> leaderboardRowHeight;
		private readonly ObservableAsPropertyHelper<bool> showPlayButtons;
		private readonly ObservableAsPropertyHelper<double> suggestionRowHeight;
		private readonly ObservableAsPropertyHelper<double> suggestionRowHeight2;
		private readonly ObservableAsPropertyHelper<bool> isTie;

		private string yourWins;
		private string theirWins;
		private bool matchTab;
		private bool resultsTab;
		private readonly ObservableAsPropertyHelper<Color> matchTabColor;
		private readonly ObservableAsPropertyHelper<Color> resultsTabColor;
		private readonly ObservableAsPropertyHelper<bool> resultsSpacer;
		private string proceedText;
		private string proceedIcon;

		/// <summary>
		/// NULL is the default value 0 of an unset mode; ShowTab subtracts one, so All maps to tab
		/// 0 and Following to tab 1.
		/// </summary>
		public enum LeaderboardMode
        {
			NULL,
			All,
			Following
        }

		/// <summary>
		/// None means nothing follows this screen. MidPlaylist means another selected song follows
		/// the shown track. LastRound means no song follows but the current round still lists
		/// in-progress ids.
		/// </summary>
		public enum PlaylistState
		{
			None,
			MidPlaylist,
			LastRound
		}

		public EndScreenViewModel(
			INavigationService navigationService,
			IUserService userService,
			Galnovik.Services.HeadUnit.IBluetoothService headUnitService,
			Galnovik.Services.Content.IContentService contentService) : base(navigationService)
		{
			// Defaults for the bound strings; ProceedText and ProceedIcon are replaced only when a
			// round is found in progress further down.
			trackTime = string.Empty;
			score = string.Empty;
			ppm = "0";
			suggestionTitle = string.Empty;
			showPlayAgainButton = true;
			yourWins = string.Empty;
			theirWins = string.Empty;
			proceedText = "Proceed to Next Track";
			proceedIcon = "velreza.Images.Endscreen.NextTrack.svg";

            this.userService = userService;
			this.contentService = contentService;
			this.headUnitService = headUnitService;

			SuggestionTitle = "Suggested Next Workouts";

			// Both arms yield the HistorySong value, because the CurrentSong arm is taken only
			// when the two are equal. Every later step reads this selection, so it must be set
			// first.
			nextContentOnCreated = 
				ContentSelection.CurrentSong != ContentSelection.HistorySong ? ContentSelection.HistorySong : ContentSelection.CurrentSong;

			// A missing selection or track counts as Dashboxer, so NotVideo starts true in that
			// case.
			NotVideo = (nextContentOnCreated?.Track?.WorkoutType ?? WorkoutTypes.Dashboxer) == WorkoutTypes.Dashboxer;
			// These commands can execute only while MidPlaylist is None, so they are disabled
			// whenever the screen is set to move on to a queued track or round.
			PlaySuggetedContentCommand = ReactiveCommand.CreateFromTask<Galnovik.Services.Content.Content>(PlayContent, this.WhenAnyValue(x => x.MidPlaylist, x => x == PlaylistState.None));
			PlayAgainCommand = ReactiveCommand.CreateFromTask(PlayAgain, this.WhenAnyValue(x => x.MidPlaylist, x => x == PlaylistState.None));
			ShareToSocialCommand = ReactiveCommand.CreateFromTask(ShareToSocial, this.WhenAnyValue(x => x.MidPlaylist, x => x == PlaylistState.None));
			LeaderboardFollowingCommand = ReactiveCommand.CreateFromTask(ShowFollowingLeaderboard);
			LeaderboardAllCommand = ReactiveCommand.CreateFromTask(ShowAllLeaderboard);
			GoodHitsFractionPercentCommand = ReactiveCommand.Create(ToggleGoodHitsFractionPercent);
			CreateMatchCommand = ReactiveCommand.CreateFromTask(GoToCreateMatch, this.WhenAnyValue(x => x.MidPlaylist, x => x == PlaylistState.None));
			InDepthLeaderboardCommand = ReactiveCommand.CreateFromTask<string>(GoToInDepthLeaderboard, this.WhenAnyValue(x => x.MidPlaylist, x => x == PlaylistState.None));
			PublicProfileCommand = ReactiveCommand.CreateFromTask<string>(GoToPublicProfile, this.WhenAnyValue(x => x.MidPlaylist, x => x == PlaylistState.None));
			FollowCommand = ReactiveCommand.CreateFromTask<string>(FollowUser);
			UnfollowCommand = ReactiveCommand.CreateFromTask<string>(UnfollowUser);
			// FavoriteCommand passes a callback so the returned item's Favorite flag updates
			// IsFavorite.
			FavoriteCommand = ReactiveCommand.CreateFromTask(async () => await contentService.FavoriteWorkout(userService, item => IsFavorite = item.Favorite));
			SwitchMatchCommand = ReactiveCommand.Create(SwitchMatchResult);
			// Proceed logs the current button text before calling Advance. Advance's own guard
			// makes a tap during a running countdown a no-op once either path has started.
			ProceedCommand = ReactiveCommand.CreateFromTask(() => { Analytics.AnalyticsClient.PlaylistProceedButton(ProceedText); return Advance(); });
			ShowTutorialBlockerCommand = ReactiveCommand.Create(() => { IsTutorialTrack = true;});

			// The two lists are index-aligned with ShowTab: tab 0 is All and tab 1 is Following.
			LeaderboardTabCommands = new List<ICommand> { LeaderboardAllCommand, LeaderboardFollowingCommand };
			LeaderboardTabText = new List<string> { "ALL", "FOLLOWING" };

			GoodHitsFraction = userService.Preferences.EndScreenGoodHitsFraction;
			IsFavorite = nextContentOnCreated?.Track?.Favorite;

			// A null list gives a null comparison, which is false, so the leaderboard stays hidden
			// until UpdateLeaderboards assigns a non-empty AllLeaderboard.
			showLeaderboard = this.WhenAnyValue(x => x.AllLeaderboard).Select(x => x?.Count > 0).StartWith(false).ToProperty(this, nameof(ShowLeaderboard));

			// The leaderboard row is 905 units tall when it has entries and 335 units otherwise,
			// with 335 emitted first so the binding has a value before any list loads.
			leaderboardRowHeight = this.WhenAnyValue(x => x.ShowLeaderboard)
				.Select(x => x ? new GridLength(905, GridUnitType.Absolute) : new GridLength(335, GridUnitType.Absolute))
				.StartWith(new GridLength(335, GridUnitType.Absolute))
				.ToProperty(this, nameof(LeaderboardRowHeight));

			// Only NotVideo and CountingDown trigger a recalculation. The workout type and
			// PlaybackService.TappedPastResultType are read at each emission, so later changes to
			// them alone don't update ShowPlayButtons.
			showPlayButtons =
				this.WhenAnyValue(x => x.NotVideo).CombineLatest(this.WhenAnyValue(x => x.CountingDown),
				(nV, cD) => { return nV && !cD && nextContentOnCreated?.Track?.WorkoutType != WorkoutTypes.Shadowboxer && string.IsNullOrEmpty(PlaybackService.TappedPastResultType); })
					.ToProperty(this, nameof(ShowPlayButtons));

			matchTabColor = this.WhenAnyValue(x => x.MatchTab)
				.Select(x => { return x ? Color.White : DarkTheme.GetXColorByName("TextDarkDisabled"); })
					.ToProperty(this, nameof(MatchTabColor));

			resultsTabColor = this.WhenAnyValue(x => x.ResultsTab)
				.Select(x => { return x ? Color.White : DarkTheme.GetXColorByName("TextDarkDisabled"); })
					.ToProperty(this, nameof(ResultsTabColor));

			// True only while the results tab is active and a match exists; HasMatchTab is read
			// when ResultsTab changes.
			resultsSpacer = this.WhenAnyValue(x => x.ResultsTab)
				.Select(x => x && HasMatchTab)
					.ToProperty(this, nameof(ResultsSpacer));

			// A tie is when neither side is the winner. With no current match, both Won properties
			// compare null with null and are true, so IsTie is false.
			isTie = this.WhenAnyValue(x => x.ChallengedWon)
				.CombineLatest(this.WhenAnyValue(x => x.ChallengerWon),
				(challenger, challenged) => { return !challenger && !challenged; })
					.StartWith(false).ToProperty(this, nameof(IsTie));

			// The proceed row shows (135 on tablets, 90 otherwise) whenever MidPlaylist is not
			// None, and collapses to 0 for None; sharePlayMatchHeight below is its mirror image.
			proceedHeight = this.WhenAnyValue(x => x.MidPlaylist).Select(x =>
			{
				switch (x)
				{
					case PlaylistState.MidPlaylist:
                    case PlaylistState.LastRound:
						return Device.Idiom == TargetIdiom.Tablet ? 135.0 : 90.0;
				}
				return 0.0;
			}).ToProperty(this, nameof(ProceedHeight));

			sharePlayMatchHeight = this.WhenAnyValue(x => x.MidPlaylist).Select(x =>
			{
				switch (x)
				{
					case PlaylistState.MidPlaylist:
                    case PlaylistState.LastRound:
						return 0;
				}
				return Device.Idiom == TargetIdiom.Tablet ? 135.0 : 90.0;
			}).ToProperty(this, nameof(SharePlayMatchHeight));

			// The in-depth link needs both a visible leaderboard and MidPlaylist None, which
			// matches the condition on InDepthLeaderboardCommand.
			showInDepthLeaderboard = this.WhenAnyValue(x => x.ShowLeaderboard).CombineLatest(
				this.WhenAnyValue(x => x.MidPlaylist),
				(showingLeaderboard, midPlaylist) => { return showingLeaderboard && midPlaylist == PlaylistState.None; }).StartWith(false)
				.ToProperty(this, nameof(ShowInDepthLeaderboard));

			// Zero suggestions collapse both rows to 0; any other count gives the title row 45 or
			// 30 and the content row (below) 330 or 270, on tablet or phone.
			suggestionRowHeight = this.WhenAnyValue(x => x.ShowSuggestedWorkouts).Select(x =>
			{
				switch (x)
				{
					case 0:
						return 0;
					default:
						return Device.Idiom == TargetIdiom.Tablet ? 45d : 30d;
				}
			}).ToProperty(this, nameof(SuggestionRowHeight));

			suggestionRowHeight2 = this.WhenAnyValue(x => x.ShowSuggestedWorkouts).Select(x =>
			{
				switch (x)
				{
					case 0:
						return 0;
					default:
						return Device.Idiom == TargetIdiom.Tablet ? 330d : 270d;
				}
			}).ToProperty(this, nameof(SuggestionRowHeight2));

			// Exactly one of MatchTab and ResultsTab starts true. SwitchMatchResult flips both, so
			// exactly one stays true.
			if (HasMatchTab)
			{
				Analytics.AnalyticsClient.MatchEndScreenToggle(false, false);
				MatchTab = true;
			}
			else
			{
				ResultsTab = true;
			}

			// Runs off the UI thread. Suggestions are fetched first, then the leaderboard, then
			// the match win record, each awaited in turn.
			Task.Run(async () =>
			{
				var suggestedContent = await GetSugguestedContent();
				if (suggestedContent != null)
				{
					// GetSugguestedContent returns one item for "Up Next" and two otherwise, so
					// SuggestedContent2 stays null in the "Up Next" case.
					ShowSuggestedWorkouts = suggestedContent.Count;
					if (suggestedContent.Count > 0)
					{
						SuggestedContent1 = suggestedContent?[0];
						if (suggestedContent.Count > 1)
						{
							SuggestedContent2 = suggestedContent?[1];
						}
					}
				}
				// Setting updateLeaderboard first makes ShowAllLeaderboard refetch. Only numeric
				// track ids have leaderboards, so other ids skip the fetch.
				if (ShouldShowLeaderboard)
				{
					if (int.TryParse(nextContentOnCreated?.Track?.Id, out int trackId))
					{
						updateLeaderboard = true;
						await ShowAllLeaderboard();
					}
				}

				if (PlaybackService.currentMatch != null)
				{
					// The record is requested against the other participant: the challenged user
					// when the current user is the challenger, else the challenger.
					var winLoss = await userService.WorkoutHistory.GetWinLossRecord(PlaybackService.currentMatch.
						challengerUuid == userService.Account.CurrentUser.Uuid ?
						PlaybackService.currentMatch.challengedUuid :
						PlaybackService.currentMatch.challengerUuid);

					// When the current user is the challenger, the record's TheirWins becomes
					// yourWins and its YourWins becomes theirWins; otherwise both are taken as
					// returned.
					int yourWins = PlaybackService.currentMatch.
						challengerUuid == userService.Account.CurrentUser.Uuid ?
						winLoss.TheirWins : winLoss.YourWins;

					int theirWins = PlaybackService.currentMatch.
						challengerUuid == userService.Account.CurrentUser.Uuid ?
						winLoss.YourWins : winLoss.TheirWins;

					// Marshalled to the main thread. For example, 1 gives "1 Win" and 3 gives "3
					// Wins".
					Device.BeginInvokeOnMainThread(() =>
					{
						YourWins = $"{yourWins} Win{(yourWins == 1 ? string.Empty : "s")}";
						TheirWins = $"{theirWins} Win{(theirWins == 1 ? string.Empty : "s")}";
					});
				}
			});

			// Result is read once here and cached by the Result property. Without it, the stats
			// keep their constructor defaults, such as PPM "0".
			if (Result != null)
			{
				PunchCount = Result.PunchCount;
				CurrentStreak = Result.CurrentStreak;
				BestStreak = Result.BestStreak;
				Score = Result.Score.ToString("n0");
				AverageForceRating = Result.AverageForceRating;
				AverageVelocity = Result.Velocity;
				SongNoteCount = Result.SongNoteCount;
				TrackTime = TimeDisplay.SecondsToClockString(Result.PlaytimeSeconds);
				PersonalBest = Result.PersonalBest;
				Difficulty = Result.Difficulty;
				// Punches per minute, guarded against zero playtime. For example, 150 punches in
				// 90 seconds gives 150 / 1.5 = 100, shown as "100".
				PPM = (Result.PlaytimeSeconds == 0 ? 0 : Result.PunchCount / (Result.PlaytimeSeconds / 60f)).ToString("n0");
			}
			else
			{
				Log.Warning("Entered EndScreen with a null score object");
			}

			// A queued song after the shown track wins over a round in progress; only the round
			// case changes the proceed button's text and icon.
			if (ContentSelection.TryGetNextSongAfter(nextContentOnCreated?.Track, out _))
			{
				MidPlaylist = PlaylistState.MidPlaylist;
			}
			else if (PlaybackService.currentRound != null && PlaybackService.currentRound.InProgressIds.Count > 0)
			{
				MidPlaylist = PlaylistState.LastRound;
				ProceedText = "View Round Results";
				ProceedIcon = "velreza.Images.Endscreen.ViewResultsArrow.svg";
			}

			// Play Again is hidden for Shadowboxer and whenever the screen will proceed. Otherwise
			// a background lookup hides it if the track is no longer offered.
			if (nextContentOnCreated?.Track?.WorkoutType == WorkoutTypes.Shadowboxer
				|| MidPlaylist != PlaylistState.None)
			{
				ShowPlayAgainButton = false;
			}
			else
			{
				Task.Run(async () => {
					try
					{
						// Fetches the same content list PlayAgain searches, so the button shows
						// only when PlayAgain would find the track by id. Any failure hides it.
						var availableContent = await contentService.GetContent(nextContentOnCreated.Track.WorkoutType, false, Device.Idiom == TargetIdiom.Tablet).ConfigureAwait(false);
						if (availableContent.Find(track => track.Id == nextContentOnCreated.Track.Id) == null)
						{
							ShowPlayAgainButton = false;
						}
					}
					catch (Exception ex)
					{
						Log.Error(ex, ex.Message);
						ShowPlayAgainButton = false;
					}
				});
			}

			// Marks the track as played when more than half of it was played. For a 200-second
			// track, 101 seconds qualifies, but exactly 100 does not.
			if (nextContentOnCreated != null && Result != null && Result.PlaytimeSeconds > nextContentOnCreated.Track.LengthSeconds / 2f)
			{
				nextContentOnCreated.Track.UserHasPlayed = true;
			}

			// This reads IsThumboxer (PlaybackService.gameType), not the track's own workout type.
			if (!IsThumboxer)
			{
				nextContentOnCreated.Track.UserLastPlayed = DateTime.UtcNow;
			}

			// Read again after the background work was started; this is the value the screen binds
			// to until FavoriteCommand updates it.
			IsFavorite = nextContentOnCreated?.Track?.Favorite;

			// Countdown path for playlists: the selection is advanced before the timer starts, so
			// Advance and LoadTrack work on the next song through ContentSelection.CurrentSong.
			// Nothing here runs while GalnovikViewModelBase.Reconnecting is set.
			if (ContentSelection.CurrentSong != null && ContentSelection.CurrentSong != ContentSelection.SelectedSongs.Last() && GalnovikViewModelBase.Reconnecting == false)
			{
				CountingDown = true;
				ContentSelection.AdvanceToNextSong();

				loadTrackCancel = new CancellationTokenSource();
				// The token is checked only when the timer fires, so GoBack cancelling
				// loadTrackCancel during the delay stops the advance.
				Action action = async () =>
				{
					var cancel = loadTrackCancel.Token;
					if (!cancel.IsCancellationRequested)
					{
						await Advance();
					}
				};
				PlaylistTimer(action);
			}
			else if(PlaybackService.currentRound != null && PlaybackService.currentRound.InProgressIds.Count > 0)
			{
				CountingDown = true;
				loadTrackCancel = new CancellationTokenSource();
				Action action = async () => {
					if (!loadTrackCancel.Token.IsCancellationRequested)
					{
						await Advance();
					}
				};
				PlaylistTimer(action);
			}

			if (PlaybackService.isTutorialTrack)
			{
				// One-shot timer: after 3000 ms it sets IsTutorialTrack; Timeout.Infinite means it
				// does not repeat.
				new Timer((a) => { IsTutorialTrack = true; }, null, 3000, Timeout.Infinite); 
			}
        }

		/// <summary>
		/// Holds the pending one-shot timer created by PlaylistTimer; the callback disposes it
		/// before running the action.
		/// </summary>
		private Timer advanceTimer;

		/// <summary>
		/// Runs the action after the user's PlaylistDelay seconds, for example 5 gives a 5000 ms
		/// one-shot timer. A delay of 0 runs it at once on the calling thread.
		/// </summary>
		private void PlaylistTimer(Action action)
		{
			if (userService.Preferences.PlaylistDelay == 0)
			{
				action?.Invoke();
				return;
			}

			advanceTimer = new Timer((obj) =>
			{
				advanceTimer?.Dispose();
				action?.Invoke();
			}, null, userService.Preferences.PlaylistDelay * 1000, Timeout.Infinite);
		}

		/// <summary>
		/// The lock and flag let only the first of the countdown timer and ProceedCommand perform
		/// the advance; the flag is never reset, so later calls return immediately.
		/// </summary>
		private object advancingLock = new object();
		private bool advancing = false;

		/// <summary>
		/// Picks one of four destinations: GoBack for a finished round, device selection when no
		/// head unit is connected (non-Thumboxer), the premium blocker for premium tracks without a
		/// premium account, and LoadTrack otherwise.
		/// </summary>
		private async Task Advance()
		{
			// protect against multiple invocations as we now have multiple ways to
			// trigger this effect
			lock (advancingLock)
			{
				if (advancing)
				{
					return;
				}

				advancing = true;
				// ButtonColor depends on advancing, so it's re-raised as soon as the flag changes
				// to grey out the button.
				this.RaisePropertyChanged(nameof(this.ButtonColor));
			}

			// Waits until the app is open, awaiting the next App.Asleep value and checking
			// App.appOpen again after each one.
			while (!App.appOpen)
			{
				await App.Asleep.FirstAsync();
			}

			if (MidPlaylist == PlaylistState.LastRound)
			{
				await GoBack();
			}
			else if (!headUnitService.EitherConnected && !IsThumboxer)
			{
				// The "route" parameter tells device selection where to continue; video workouts
				// also pass the Playback_Video game mode.
				var nextPageParams = new NavigationParameters()
				{
					{"route", "DifficultySelect"}
				};

				if (!NotVideo)
				{
					nextPageParams.Add("gamemode", "Playback_Video");
				}

				await NavigateAsync("DeviceSelect", nextPageParams, true);
			}
			else
			{
				if((ContentSelection.CurrentSong?.Track.Premium ?? false) && !userService.Account.Premium)
				{
					await NavigateAsync("PremiumBlocker");
				}
				else
				{
					// Proceeding without a countdown leaves loadTrackCancel null, so one is
					// created here for LoadTrack and OnTrackNotesLoaded to check.
					if (loadTrackCancel == null)
					{
						loadTrackCancel = new CancellationTokenSource();
					}

					await LoadTrack(ContentSelection.CurrentSong?.Track, loadTrackCancel.Token);
				}
			}
		}

		/// <summary>
		/// Unlike the public IsThumboxer, which reads PlaybackService.gameType, this reads the
		/// shown track's own workout type.
		/// </summary>
		private bool isThumboxer => nextContentOnCreated?.Track?.WorkoutType == WorkoutTypes.Thumboxer;

		/// <summary>
		/// Produces "MatchEndScreen" while a match is active and "EndScreen" otherwise; it is used
		/// as the screen name in analytics calls.
		/// </summary>
		public static string ScreenName => $"{((PlaybackService.currentMatch != null) ? "Match" : string.Empty)}EndScreen"; 

		public override string Subtitle => "Results";

		public override bool HasBackButton => true;

		public string UserDisplayName => userService.Account.CurrentUser.DisplayName;

		private CancellationTokenSource loadTrackCancel;

		public bool NotVideo
		{
			get => notVideo;
			set => this.RaiseAndSetIfChanged(ref notVideo, value);
		}

		public bool GoodHitsFraction
		{
			get => goodHitsFraction;
			set => this.RaiseAndSetIfChanged(ref goodHitsFraction, value);
		}

		public override string Title => nextContentOnCreated?.Track?.PageTitle;

		public string TrackName => nextContentOnCreated?.Track.Name;

		public Galnovik.Services.Content.ContentTypes.WorkoutTypes WorkoutType => nextContentOnCreated?.Track.WorkoutType ?? WorkoutTypes.Unknown;

		public string TrackArtist => nextContentOnCreated?.Track.Artist;

		public ImageSource TrackArt => nextContentOnCreated?.Track?.GetImage();

		public int? Difficulty
		{
			get => difficulty;
			set => this.RaiseAndSetIfChanged(ref difficulty, value);
		}

		public string TrackTime
		{
			get => trackTime;
			set => this.RaiseAndSetIfChanged(ref trackTime, value);
		}

		public bool PersonalBest
		{
			get => personalBest;
			set => this.RaiseAndSetIfChanged(ref personalBest, value);
		}

		public int PunchCount
		{
			get => punchCount;
			set => this.RaiseAndSetIfChanged(ref punchCount, value);
		}

		public int SongNoteCount
		{
			get => totalPunchCount;
			set => this.RaiseAndSetIfChanged(ref totalPunchCount, value);
		}

		public int CurrentStreak
		{
			get => currentStreak;
			set => this.RaiseAndSetIfChanged(ref currentStreak, value);
		}

		public int BestStreak
		{
			get => bestStreak;
			set => this.RaiseAndSetIfChanged(ref bestStreak, value);
		}

		public float AverageForceRating
		{
			get => forceRating;
			set => this.RaiseAndSetIfChanged(ref forceRating, value);
		}

		public float MaxForceRating => 5f;

		public float AverageVelocity
		{
			get => velocity;
			set => this.RaiseAndSetIfChanged(ref velocity, value);
		}

		public string Score
		{
			get => score;
			set => this.RaiseAndSetIfChanged(ref score, value);
		}

		public string PPM
		{
			get => ppm;
			set => this.RaiseAndSetIfChanged(ref ppm, value);
		}

		public string SuggestionTitle
		{
			get => suggestionTitle;
			set => this.RaiseAndSetIfChanged(ref suggestionTitle, value);
		}

		public Galnovik.Services.Content.Content SuggestedContent1
		{
			get => suggestedContent1;
			set => this.RaiseAndSetIfChanged(ref suggestedContent1, value);
		}

		public Galnovik.Services.Content.Content SuggestedContent2
		{
			get => suggestedContent2;
			set => this.RaiseAndSetIfChanged(ref suggestedContent2, value);
		}

		public bool? IsFavorite
		{
			get => isFavorite;
			set => this.RaiseAndSetIfChanged(ref isFavorite, value);
		}
		public List<string> LeaderboardTabText
		{
			get => leaderboardTabText;
			set => this.RaiseAndSetIfChanged(ref leaderboardTabText, value);
		}

		public List<ICommand> LeaderboardTabCommands
		{
			get => leaderboardTabCommands;
			set => this.RaiseAndSetIfChanged(ref leaderboardTabCommands, value);
		}

		public bool ShowPlayAgainButton
		{
			get => showPlayAgainButton;
			set => this.RaiseAndSetIfChanged(ref showPlayAgainButton, value);
		}

		public PlaylistState MidPlaylist
		{
			get => midPlaylist;
			set => this.RaiseAndSetIfChanged(ref midPlaylist, value);
		}

		public double ProceedHeight => proceedHeight.Value;

		public double SharePlayMatchHeight => sharePlayMatchHeight.Value;

		/// <summary>
		/// Sharing needs at least one social image from the result and one of four workout types;
		/// Result is dereferenced directly here.
		/// </summary>
		public bool ShowShareToSocialButton =>
			Result.SocialImages != null && Result.SocialImages.Count > 0 &&
			(nextContentOnCreated?.Track?.WorkoutType == WorkoutTypes.Shadowboxer ||
			nextContentOnCreated?.Track?.WorkoutType == WorkoutTypes.Dashboxer ||
			nextContentOnCreated?.Track?.WorkoutType == WorkoutTypes.Restoreboxer ||
			nextContentOnCreated?.Track?.WorkoutType == WorkoutTypes.Mapboxer);

		/// <summary>
		/// Offered only for live results (no tapped past result) of a game type with the IsMatch
		/// property and only when no match is already active.
		/// </summary>
		public bool ShowCreateMatchButton =>
			string.IsNullOrEmpty(PlaybackService.TappedPastResultType)
			&& Galnovik.Services.Content.ContentTypes.HasProperty(PlaybackService.gameType, Properties.IsMatch)
			&& PlaybackService.currentMatch == null;

		public bool IsThumboxer => PlaybackService.gameType == WorkoutTypes.Thumboxer;

		/// <summary>
		/// True for a Thumboxer session that is not a tapped past result.
		/// </summary>
		public bool DashForce => IsThumboxer && string.IsNullOrEmpty(PlaybackService.TappedPastResultType);

		/// <summary>
		/// Despite the name, this covers Buildboxer and Shadowboxer tracks, and only for live
		/// results.
		/// </summary>
		public bool IsBuildAndRestore => string.IsNullOrEmpty(PlaybackService.TappedPastResultType)
			&& (nextContentOnCreated?.Track?.WorkoutType == WorkoutTypes.Buildboxer
			|| nextContentOnCreated?.Track?.WorkoutType == WorkoutTypes.Shadowboxer);

		/// <summary>
		/// Reads as !a || (!b &amp;&amp; !c): a tapped past result always shows the leaderboard;
		/// otherwise it is shown unless IsBuildAndRestore or IsThumboxer holds.
		/// </summary>
		public bool ShouldShowLeaderboard => !string.IsNullOrEmpty(PlaybackService.TappedPastResultType) || !IsBuildAndRestore && !IsThumboxer;

		public bool HasFavoriteButton
			=> nextContentOnCreated?.Track?.WorkoutType == WorkoutTypes.Buildboxer
			|| nextContentOnCreated?.Track?.WorkoutType == WorkoutTypes.Restoreboxer
			|| nextContentOnCreated?.Track?.WorkoutType == WorkoutTypes.Mapboxer
			|| nextContentOnCreated?.Track?.WorkoutType == WorkoutTypes.Dashboxer;

		public bool CountingDown
		{
			get => countingDown;
			set => this.RaiseAndSetIfChanged(ref countingDown, value);
		}

		public int ShowSuggestedWorkouts
		{
			get => showSuggestedWorkouts;
			set => this.RaiseAndSetIfChanged(ref showSuggestedWorkouts, value);
		}

		public List<LeaderboardUser> DisplayLeaderboard
		{
			get => displayLeaderboard;
			set => this.RaiseAndSetIfChanged(ref displayLeaderboard, value);
		}


		public List<LeaderboardUser> AllLeaderboard
		{
			get => allLeaderboard;
			set => this.RaiseAndSetIfChanged(ref allLeaderboard, value);
		}
		public List<LeaderboardUser> FollowOnlyLeaderboard
		{
			get => followOnlyLeaderboard;
			set => this.RaiseAndSetIfChanged(ref followOnlyLeaderboard, value);
		}

		public bool IsTutorialTrack
        {
			get => isTutorialTrack;
			set => this.RaiseAndSetIfChanged(ref isTutorialTrack, value);
        }

		/// <summary>
		/// Read live from PlaybackService.isTutorialTrack, which OnNavigatedFrom resets; no change
		/// notification is raised for it.
		/// </summary>
		public bool BlockEndscreenOptions => PlaybackService.isTutorialTrack;

		public bool ShowLeaderboard => showLeaderboard.Value;

		public bool ShowInDepthLeaderboard => showInDepthLeaderboard.Value;

		public GridLength LeaderboardRowHeight => leaderboardRowHeight.Value;

		public bool ShowPlayButtons => showPlayButtons.Value;

		public double SuggestionRowHeight => suggestionRowHeight.Value;

		public double SuggestionRowHeight2 => suggestionRowHeight2.Value;

		public bool IsTie => isTie.Value;

		/// <summary>
		/// The match properties below read PlaybackService.currentMatch on each get and raise no
		/// notifications, so they reflect the match as it was when bound.
		/// </summary>
		public ImageSource ChallengerImage => PlaybackService.currentMatch?.challengerProfileImage;

		public ImageSource ChallengedImage => PlaybackService.currentMatch?.challengedProfileImage; 

		public string ChallengerName => PlaybackService.currentMatch?.challengerDisplayName; 

		public string ChallengedName => PlaybackService.currentMatch?.challengedDisplayName; 

		public string ChallengerScore => PlaybackService.currentMatch?.challengerScore?.ToString("n0") ?? ""; 

		public string ChallengedScore => PlaybackService.currentMatch?.challengedScore?.ToString("n0") ?? "";

		/// <summary>
		/// With no winnerUuid (a tie), both Won properties are false unless the compared id is also
		/// null.
		/// </summary>
		public bool ChallengerWon => PlaybackService.currentMatch?.winnerUuid == PlaybackService.currentMatch?.challengerUuid; 

		public bool ChallengedWon => PlaybackService.currentMatch?.winnerUuid == PlaybackService.currentMatch?.challengedUuid;

		/// <summary>
		/// The winner's name uses PrimaryMain and any other name uses TextLightPrimary.
		/// </summary>
		public string ChallengerColor => !ChallengerWon ? DarkTheme.GetColorByName("TextLightPrimary") : DarkTheme.GetColorByName("PrimaryMain");
		
		public string ChallengedColor => !ChallengedWon ? DarkTheme.GetColorByName("TextLightPrimary") : DarkTheme.GetColorByName("PrimaryMain");

		/// <summary>
		/// With no winner, both outlines use BackgroundDarkSecondary. Otherwise the winner gets
		/// PrimaryMain and the other side is "Transparent".
		/// </summary>
		public string ChallengerImageOutline => string.IsNullOrEmpty(PlaybackService.currentMatch?.winnerUuid) ? DarkTheme.GetColorByName("BackgroundDarkSecondary") :
				!ChallengerWon ? "Transparent" : DarkTheme.GetColorByName("PrimaryMain");
		
		public string ChallengedImageOutline => string.IsNullOrEmpty(PlaybackService.currentMatch?.winnerUuid) ? DarkTheme.GetColorByName("BackgroundDarkSecondary") :
			!ChallengedWon ? "Transparent" : DarkTheme.GetColorByName("PrimaryMain");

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
		/// Decided from PlaybackService.currentMatch, which OnNavigatedFrom clears; it is read only
		/// while the constructor runs and inside the ResultsSpacer pipeline.
		/// </summary>
		public bool HasMatchTab => PlaybackService.currentMatch != null;

		public bool MatchTab
        {
			get => matchTab;
			set => this.RaiseAndSetIfChanged(ref matchTab, value);
        }

		public bool ResultsTab
		{
			get => resultsTab;
			set => this.RaiseAndSetIfChanged(ref resultsTab, value);
		}

		public ReactiveCommand<Galnovik.Services.Content.Content, Unit> PlaySuggetedContentCommand { get; set; }

		public ReactiveCommand<Unit, Unit> PlayAgainCommand { get; set; }

		public ReactiveCommand<Unit, Unit> ShareToSocialCommand { get; set; }

		public ReactiveCommand<Unit, Unit> LeaderboardFollowingCommand { get; set; }

		public ReactiveCommand<Unit, Unit> LeaderboardAllCommand { get; set; }

		public ReactiveCommand<Unit, Unit> GoodHitsFractionPercentCommand { get; set; }

		public ReactiveCommand<Unit, Unit> CreateMatchCommand { get; set; }

		public ReactiveCommand<string, Unit> InDepthLeaderboardCommand { get; set; }

		public ReactiveCommand<string, Unit> PublicProfileCommand { get; set; }

		public ReactiveCommand<string, Unit> FollowCommand { get; set; }

		public ReactiveCommand<string, Unit> UnfollowCommand { get; set; }

		public ReactiveCommand<Unit, Unit> FavoriteCommand { get; set; }

		public ReactiveCommand<Unit, Unit> SwitchMatchCommand { get; set; }

		public Color MatchTabColor => matchTabColor.Value;

		public Color ResultsTabColor => resultsTabColor.Value;

        public bool ResultsSpacer => resultsSpacer.Value;

		public ReactiveCommand<Unit, Unit> ProceedCommand { get; set; }

		public ReactiveCommand<Unit, Unit> ShowTutorialBlockerCommand { get; set; }

		public string ProceedText
		{
			get => proceedText;
			set => this.RaiseAndSetIfChanged(ref proceedText, value);
		}

		public string ProceedIcon
		{
			get => proceedIcon;
			set => this.RaiseAndSetIfChanged(ref proceedIcon, value);
		}

		/// <summary>
		/// Grey once Advance has started, so the proceed button shows that the tap was taken.
		/// </summary>
		public Color ButtonColor => advancing ? DarkTheme.GetXColorByName("NeutralsGray2") : DarkTheme.GetXColorByName("TextLightPrimary");

		/// <summary>
		/// A "workouttype" parameter forces NotVideo on. The leaderboard refresh here repeats the
		/// constructor's, so returning from another page shows current data.
		/// </summary>
		public override void OnNavigatedTo(INavigationParameters parameters)
		{
			base.OnNavigatedTo(parameters);

			if (parameters.ContainsKey("workouttype"))
			{
				NotVideo = true;
			}

			if (ShouldShowLeaderboard)
			{
				if (int.TryParse(nextContentOnCreated?.Track?.Id, out int trackId))
				{
					LeaderboardParamCheck(parameters);
				}
			}
		}

		/// <summary>
		/// Sets updateLeaderboard so the next Show call refetches. A requested mode different from
		/// the current one switches to it, NULL resets to All, and an equal or missing mode shows
		/// All.
		/// </summary>
		private async void LeaderboardParamCheck(INavigationParameters parameters)
		{
			updateLeaderboard = true;
			if (parameters.ContainsKey("LeaderboardMode"))
			{
				if (leaderboardMode != (LeaderboardMode)parameters["LeaderboardMode"])
				{
                    switch ((LeaderboardMode)parameters["LeaderboardMode"])
                    {
						case LeaderboardMode.All:
							await ShowAllLeaderboard();
							break;
						case LeaderboardMode.Following:
							await ShowFollowingLeaderboard();
							break;
						default:
							leaderboardMode = LeaderboardMode.All;
							await ShowAllLeaderboard();
							break;
					}
				}

				else
				{
					await ShowAllLeaderboard();
				}
			}
			else
			{
				await ShowAllLeaderboard();
			}

		}

		/// <summary>
		/// Backing field for the private leaderboardMode; its setter raises ShowTab, which the tab
		/// control reads.
		/// </summary>
		private LeaderboardMode _leaderboardMode;
		private LeaderboardMode leaderboardMode
		{
			get => _leaderboardMode;
			set
			{
				_leaderboardMode = value;
				this.RaisePropertyChanged(nameof(ShowTab));
			}
		}

		/// <summary>
		/// Clears the one-shot loading guard and the static match and tutorial flags, so the next
		/// end screen starts without them.
		/// </summary>
		public override void OnNavigatedFrom(INavigationParameters parameters)
		{
			base.OnNavigatedFrom(parameters);

			loading = false;
			PlaybackService.currentMatch = null;
			PlaybackService.isTutorialTrack = false;

		}


		/// <summary>
		/// Setting an empty or null value first copies ContentSelection.CurrentSong into
		/// HistorySong, which the next constructor reads as nextContentOnCreated.
		/// </summary>
		public static string ViewingPastResult
		{
			get
			{
				return viewingPastResult;
			}
			set
			{
				if (String.IsNullOrEmpty(value))
				{
					ContentSelection.HistorySong = ContentSelection.CurrentSong;
				}
				viewingPastResult = value;
			}
		}

		/// <summary>
		/// Cancels any pending countdown or track load before leaving. The selection is cleared
		/// only when the current song is the history song, and round in-progress ids are cleared so
		/// a new end screen won't see LastRound.
		/// </summary>
		public override Task GoBack(INavigationParameters aNavigationParams = null)
		{
			loadTrackCancel?.Cancel();

			if (ContentSelection.CurrentSong == ContentSelection.HistorySong)
			{
				ContentSelection.Clear();
			}

			PlaybackService.currentRound?.InProgressIds?.Clear();

			if (PlaybackService.isTutorialTrack)
			{
				if (aNavigationParams == null)
                {
					aNavigationParams = new NavigationParameters();
                }
				// Tutorial sessions ask the previous page to show its tooltips, creating the
				// parameter set when none was passed.
				aNavigationParams.Add("showTooltips", true);
            }

			return base.GoBack(aNavigationParams);
		}

		/// <summary>
		/// The preference is the source of truth; the property only copies it after the flip.
		/// </summary>
		private void ToggleGoodHitsFractionPercent()
		{
			userService.Preferences.EndScreenGoodHitsFraction = !userService.Preferences.EndScreenGoodHitsFraction;
			GoodHitsFraction = userService.Preferences.EndScreenGoodHitsFraction;
		}

		/// <summary>
		/// Refreshes first if a follow or unfollow marked the lists stale, then passes the current
		/// mode, the selection and this view model to the detail page.
		/// </summary>
		private async Task GoToInDepthLeaderboard(string uuid)
        {
			if (int.TryParse(nextContentOnCreated?.Track?.Id, out int trackId))
			{
				updateLeaderboard = await UpdateLeaderboards(updateLeaderboard);
			}

			await NavigateAsync("InDepthLeaderboard", new NavigationParameters()
			{
				{"route", "InDepthLeaderboard"},
				{"LeaderboardMode", leaderboardMode},
				{"nextContentOnCreated", nextContentOnCreated},
				{"EndScreen", this}
			});
		}

		private async Task GoToCreateMatch()
        {
			await NavigateAsync("CreateMatch");
		}

		/// <summary>
		/// Tapping your own entry does nothing. The target id is handed over through a static on
		/// PublicProfileViewModel before navigating.
		/// </summary>
		private async Task GoToPublicProfile(string uuid)
		{
			if (uuid == userService.Account.CurrentUser.Uuid)
			{
				return;
			}

			PublicProfileViewModel.UUID = uuid;

			await NavigateAsync("PublicProfile");
		}

		/// <summary>
		/// Returns a completed task for null content or when a load already started. loading stays
		/// set until OnNavigatedFrom clears it, so only the first call in a visit proceeds, and
		/// during a countdown that call does nothing else.
		/// </summary>
		private Task PlayContent(Galnovik.Services.Content.Content content)
		{
			if (content == null)
				return Task.Delay(0);

			if (loading)
				return Task.Delay(0);

			loading = true;

			if (!CountingDown)
			{
				// Snapshot of the finished selection, taken before ContentSelection.Clear, for the
				// analytics calls below.
				var prevSongSelection = new SongSelection {
					Track = nextContentOnCreated?.Track,
					Difficulty = nextContentOnCreated?.Difficulty ?? userService.Preferences.LastDifficulty
				};

				ContentSelection.Clear();
				// The new selection uses the last difficulty only for Dashboxer and 0 for every
				// other type.
				ContentSelection.Add(new SongSelection
				{
					Track = content,
					Difficulty = content.WorkoutType == WorkoutTypes.Dashboxer ? userService.Preferences.LastDifficulty : 0
				});

				var nextSongSelection = ContentSelection.CurrentSong;
				// The suggestion not picked; if content is neither suggestion, SuggestedContent1
				// is reported as the other one.
				var suggestedSelection = (content != SuggestedContent1) ? new SongSelection() { Track = SuggestedContent1, Difficulty = ContentSelection.CurrentSong?.Difficulty ?? userService.Preferences.LastDifficulty }
									: new SongSelection() { Track = SuggestedContent2, Difficulty = ContentSelection.CurrentSong?.Difficulty ?? userService.Preferences.LastDifficulty };

				// Choosing the same track id counts as a replay in analytics; any other id is
				// reported as a suggested pick.
				if (prevSongSelection?.Track?.Id == nextSongSelection?.Track?.Id)
				{
					Analytics.AnalyticsClient.PlayAgainSelected(nextSongSelection);
				}
				else
				{
					Analytics.AnalyticsClient.SuggestedContentSelected(prevSongSelection, nextSongSelection, suggestedSelection);
				}

				// preSuggestionType keeps the game type from before the first suggestion; later
				// picks don't overwrite it.
				if (PlaybackService.preSuggestionType == null)
					PlaybackService.preSuggestionType = PlaybackService.gameType;
				// Buildboxer, Mapboxer and Restoreboxer pick become the game type. Any other type
				// becomes Dashboxer unless a Thumboxer session is running, which keeps Thumboxer.
				switch (content.WorkoutType)
				{
					case WorkoutTypes.Buildboxer:
						PlaybackService.gameType = WorkoutTypes.Buildboxer;
						break;
					case WorkoutTypes.Mapboxer:
						PlaybackService.gameType = WorkoutTypes.Mapboxer;
						break;
					case WorkoutTypes.Restoreboxer:
						PlaybackService.gameType = WorkoutTypes.Restoreboxer;
						break;
					default:
						if (PlaybackService.gameType != WorkoutTypes.Thumboxer)
							PlaybackService.gameType = WorkoutTypes.Dashboxer;
						break;
				}

				if (PlaybackService.currentMatch != null)
				{
					PlaybackService.currentMatch = null;
				}

				// takeMeToEndscreen asks the difficulty page to continue into playback for the new
				// selection.
				return NavigateAsync("DifficultySelect", new NavigationParameters {
					{ "takeMeToEndscreen", true }
				});
			}

			return Task.Delay(0);
		}

		/// <summary>
		/// Returns null for past results or during a round, a one-item "Up Next" list when the
		/// playlist continues, and otherwise exactly two picks or null. Each workout type fills two
		/// pools: a random pool that must hold at least two tracks, and a preferred pool the second
		/// pick comes from.
		/// </summary>
		private async Task<List<Galnovik.Services.Content.Content>> GetSugguestedContent()
		{
			if (!String.IsNullOrEmpty(PlaybackService.TappedPastResultType))
			{
				return null;
			}
			var nextTrack = nextContentOnCreated?.Track;
			if (ContentSelection.TryGetNextSongAfter(nextTrack, out Galnovik.Services.Content.Content nextSong))
			{
				SuggestionTitle = "Up Next";
				return new List<Galnovik.Services.Content.Content>() { nextSong };
			}
			if (PlaybackService.currentRound != null)
			{
				return null;
			}
			// FilterService is shared, so it is cleared before the filters are built here and
			// again once the pools are filled.
			FilterService.Clear();
			List<Galnovik.Services.Content.Content> maintainHistory, suggestedContent, potentialSuggestedContent, potentialRandomContent;
			switch (PlaybackService.gameType)
			{
				// Thumboxer draws from non-premium Dashboxer content; a filter is added per genre
				// of the shown track, and if no track matches, the whole random pool is used as
				// the preferred pool.
				case WorkoutTypes.Thumboxer:
					FilterService.AddFilter(FilterService.NonPremiumFilter);
					potentialRandomContent = new List<Galnovik.Services.Content.Content>(FilterService.GetContentFromFilters(await contentService.GetContent(WorkoutTypes.Dashboxer, false, Device.Idiom == TargetIdiom.Tablet)));
					foreach (var genre in nextContentOnCreated?.Track?.Genres)
                    {
						FilterService.AddFilter(new ContentFilter<Galnovik.Services.Content.Content>(genre, 3, x => x.Genres != null && x.Genres.Contains(genre)));
                    }
					potentialSuggestedContent = new List<Galnovik.Services.Content.Content>(FilterService.GetContentFromFilters(potentialRandomContent));
					if(potentialSuggestedContent.Count == 0)
					{
						potentialSuggestedContent = potentialRandomContent;
					}
					break;

				// Same genre matching as Thumboxer, but over all Dashboxer content, premium
				// included.
				case WorkoutTypes.Dashboxer:
					var allContent = await contentService.GetContent(WorkoutTypes.Dashboxer, false, Device.Idiom == TargetIdiom.Tablet);
					potentialRandomContent = new List<Galnovik.Services.Content.Content>(allContent);
					foreach (var genre in nextContentOnCreated?.Track?.Genres)
					{
						FilterService.AddFilter(new ContentFilter<Galnovik.Services.Content.Content>(genre, 3, x => x.Genres != null && x.Genres.Contains(genre)));
					}
					potentialSuggestedContent = new List<Galnovik.Services.Content.Content>(FilterService.GetContentFromFilters(potentialRandomContent));
					if (potentialSuggestedContent.Count == 0)
					{
						potentialSuggestedContent = potentialRandomContent;
					}
					break;

				// These types take the random pick from Buildboxer content and the preferred pick
				// from Dashboxer content.
				case WorkoutTypes.Restoreboxer:
				case WorkoutTypes.Shadowboxer:
				case WorkoutTypes.Mapboxer:
					potentialRandomContent =
						new List<Galnovik.Services.Content.Content>(await contentService.GetContent(
						WorkoutTypes.Buildboxer, false, Device.Idiom == TargetIdiom.Tablet));

					potentialSuggestedContent =
						new List<Galnovik.Services.Content.Content>(await contentService.GetContent(
						WorkoutTypes.Dashboxer, false, Device.Idiom == TargetIdiom.Tablet));
					break;

				// Buildboxer prefers Restoreboxer and Mapboxer tracks of at most 900 seconds, and
				// takes the random pick from Dashboxer content.
				case WorkoutTypes.Buildboxer:
					potentialSuggestedContent = new List<Galnovik.Services.Content.Content>();
					foreach (var track in await contentService.GetContent(WorkoutTypes.Restoreboxer, false, Device.Idiom == TargetIdiom.Tablet))
					{
						if (track.LengthSeconds <= 900)
						{
							potentialSuggestedContent.Add(track);
						}
					}
					foreach (var track in await contentService.GetContent(WorkoutTypes.Mapboxer, false, Device.Idiom == TargetIdiom.Tablet))
					{
						if (track.LengthSeconds <= 900)
						{
							potentialSuggestedContent.Add(track);
						}
					}
					potentialRandomContent =
						new List<Galnovik.Services.Content.Content>(await contentService.GetContent(
						WorkoutTypes.Dashboxer, false, Device.Idiom == TargetIdiom.Tablet));
					break;

				default:
					return null;
			}
			FilterService.Clear();
			// Counted before already-played tracks are removed; fewer than two gives no
			// suggestions.
			if (potentialRandomContent.Count < 2)
			{
				return null;
			}
			// Tracks already in the selection are removed from both pools and kept in
			// maintainHistory as a fallback.
			maintainHistory = new List<Galnovik.Services.Content.Content>();
			foreach (var song in ContentSelection.SelectedSongs)
			{
				potentialSuggestedContent.Remove(song.Track);
				potentialRandomContent.Remove(song.Track);
				maintainHistory.Add(song.Track);
			}
			suggestedContent = new List<Galnovik.Services.Content.Content>();
			// Example: random {A,B,C} and preferred {B,D}. If B is drawn first, it is removed from
			// both pools, so the second pick is D from the preferred pool.
			if (potentialRandomContent.Count > 1)
			{
				suggestedContent.Add(potentialRandomContent[new Random().Next(0, potentialRandomContent.Count)]);
				potentialRandomContent.Remove(suggestedContent.Last());
				potentialSuggestedContent.Remove(suggestedContent.Last());
				suggestedContent.Add(potentialSuggestedContent.Count > 0 ? potentialSuggestedContent[new Random().Next(0, potentialSuggestedContent.Count)] : potentialRandomContent[new Random().Next(0, potentialRandomContent.Count)]);
			}
			else
			{
				// With at most one unplayed random track left, both picks come from the selection
				// history and that track; the raw pool had at least two, so there are two to pick.
				maintainHistory.AddRange(potentialRandomContent);
				var first = maintainHistory[new Random().Next(0, maintainHistory.Count)];
				suggestedContent.Add(first);
				maintainHistory.Remove(first);
				suggestedContent.Add(maintainHistory[new Random().Next(0, maintainHistory.Count)]);
			}

			// Only a full pair is returned; a fallback that yields fewer than two gives null.
			return suggestedContent.Count == 2 ? suggestedContent : null;
		}

		/// <summary>
		/// Refreshes if flagged, logs the switch with both totals, then shows the follow-only list;
		/// setting leaderboardMode updates ShowTab.
		/// </summary>
		private async Task ShowFollowingLeaderboard()
		{
            updateLeaderboard = await UpdateLeaderboards(updateLeaderboard);

			Analytics.AnalyticsClient.CheckedLeaderboardToggleTab("Following", ScreenName, allLeaderboardTotal, followOnlyLeaderboardTotal);

            DisplayLeaderboard = FollowOnlyLeaderboard;
			leaderboardMode = LeaderboardMode.Following;
		}

		private async Task ShowAllLeaderboard()
		{
            updateLeaderboard = await UpdateLeaderboards(updateLeaderboard);

			Analytics.AnalyticsClient.CheckedLeaderboardToggleTab("All", ScreenName, allLeaderboardTotal, followOnlyLeaderboardTotal);

			DisplayLeaderboard = AllLeaderboard;
			leaderboardMode = LeaderboardMode.All;
		}

		/// <summary>
		/// Marks the lists stale so the next Show call or in-depth visit refetches them with the
		/// changed follow state.
		/// </summary>
		private async Task FollowUser(string uuid)
		{
			updateLeaderboard = true;
			await AnalyticsFollow(uuid, true);
		}

		private async Task UnfollowUser(string uuid)
		{
			updateLeaderboard = true;
			await AnalyticsFollow(uuid, false);
		}

		/// <summary>
		/// Reports the action with the follower and following counts from the response, or -1 for
		/// each list that is missing.
		/// </summary>
		private async Task AnalyticsFollow(string uuid, bool aFollow)
        {
			FollowResponse leaderboard;
			if (aFollow)
			{
				leaderboard = await userService.Account.FollowUser(uuid);
			}
            else
            {
				leaderboard = await userService.Account.UnFollowUser(uuid);
			}

			Analytics.AnalyticsClient.FollowedUser(
				aFollow, "InDepthLeaderboard",
				leaderboardMode.ToString(),
				uuid,
				null, null,
				leaderboard?.FollowedBy?.Count ?? -1,
				leaderboard?.Following?.Count ?? -1);
		}

		/// <summary>
		/// Fetches only when the flag is set and the track id is numeric. It returns false in every
		/// case, so callers that assign the result clear their stale flag after one attempt.
		/// </summary>
		private async Task<bool> UpdateLeaderboards(bool updateLeaderboard)
        {
			if(updateLeaderboard)
            {
				if (int.TryParse(nextContentOnCreated?.Track?.Id, out int trackID))
				{
					// The fields are written directly, without notifications, just to count
					// totals; the counts appear in the tab labels.
					allLeaderboard = await contentService.GetLeaderboard(trackID, nextContentOnCreated.Difficulty, false, null, null);
					followOnlyLeaderboard = await contentService.GetLeaderboard(trackID, nextContentOnCreated.Difficulty, true, null, userService.Account.CurrentUser.Uuid);
					allLeaderboardTotal = allLeaderboard.Count;
					followOnlyLeaderboardTotal = followOnlyLeaderboard.Count;
					// Decides which list to show after the refresh; nothing shown yet counts as
					// the All view.
					bool showingAll = DisplayLeaderboard == null || DisplayLeaderboard == AllLeaderboard;

					// The second pair of calls passes 7 where the first passed null and goes
					// through the properties, raising the notifications that drive ShowLeaderboard
					// and the row height.
					AllLeaderboard = await contentService.GetLeaderboard(trackID, nextContentOnCreated.Difficulty, false, 7, null);
					FollowOnlyLeaderboard = await contentService.GetLeaderboard(trackID, nextContentOnCreated.Difficulty, true, 7, userService.Account.CurrentUser.Uuid);

					LeaderboardTabText = new List<string> { $"ALL ({allLeaderboardTotal:n0})", $"FOLLOWING ({followOnlyLeaderboardTotal:n0})" };
					DisplayLeaderboard = showingAll ? AllLeaderboard : FollowOnlyLeaderboard;
				}
				return false;
			} else
            {
				return false;
            }
		}

		/// <summary>
		/// Example: All (1) gives tab 0, Following (2) gives tab 1, and NULL (0) falls back to tab
		/// 0.
		/// </summary>
		public int ShowTab
		{
			get
			{
				if (leaderboardMode > 0)
				{
					return (int)leaderboardMode - 1;
				}
				return 0;
            }
		}

		/// <summary>
		/// Looks the track up by id in a fresh content list, so a track no longer offered does
		/// nothing. The played difficulty becomes the last difficulty before PlayContent reads it.
		/// </summary>
		private async Task PlayAgain()
		{
			var contentList =
				await contentService.GetContent(nextContentOnCreated?.Track?.WorkoutType ?? WorkoutTypes.Dashboxer, false, Device.Idiom == TargetIdiom.Tablet);
			Galnovik.Services.Content.Content toBePlay = null;
			foreach (var item in contentList)
			{
				if (item.Id == nextContentOnCreated?.Track?.Id)
				{
					toBePlay = item;
					break;
				}
			}

			if (toBePlay != null)
			{
				if (Result != null)
				{
					if (nextContentOnCreated != null)
					{
						nextContentOnCreated.Difficulty = Result.Difficulty;
					}
					userService.Preferences.LastDifficulty = Result.Difficulty;
				}

				await PlayContent(toBePlay);
			}
		}

		/// <summary>
		/// The first social image is loaded into a static on PersonalProgressViewModel, along with
		/// the page to return to, before navigating.
		/// </summary>
		private async Task ShareToSocial()
		{
			Analytics.AnalyticsClient.EnteredShareScreen(ScreenName, nextContentOnCreated);

			PersonalProgressViewModel.BackLocation = "EndScreen";
			PersonalProgressViewModel.ImageStream = await userService.WorkoutHistory.GetSocialImage(Result.SocialImages[0]);

			await NavigateAsync("PersonalProgress");
		}

		/// <summary>
		/// Flips both tabs together, keeping exactly one active, and logs whether results are now
		/// shown.
		/// </summary>
		private void SwitchMatchResult()
		{
			MatchTab = !MatchTab;
			ResultsTab = !ResultsTab;
			Analytics.AnalyticsClient.MatchEndScreenToggle(ResultsTab, true);
		}

		/// <summary>
		/// The selection this screen reports on, chosen once in the constructor; the Show*,
		/// PlayAgain and leaderboard calls all read it.
		/// </summary>
		private SongSelection nextContentOnCreated;

		/// <summary>
		/// One-shot guard for PlayContent, cleared in OnNavigatedFrom.
		/// </summary>
		private bool loading = false;

		/// <summary>
		/// Set when the leaderboards should be fetched again; UpdateLeaderboards clears it through
		/// its return value.
		/// </summary>
		private bool updateLeaderboard = false;

		private int allLeaderboardTotal;

		private int followOnlyLeaderboardTotal;

		/// <summary>
		/// Progress reporter for the current head unit upload; OnTrackNotesLoaded detaches from it
		/// before navigating.
		/// </summary>
		private Progress<LoadProgress> uploadProgress;

		/// <summary>
		/// Stops at once if the countdown was cancelled. Audio is preloaded first for non-video
		/// tracks, then notes are fetched for the current song; any failure is logged and stops
		/// without navigating.
		/// </summary>
		private async Task LoadTrack(Galnovik.Services.Content.Content t, CancellationToken cancellationToken)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				return;
			}

			if (NotVideo)
			{
				// preload track audio
				try
				{
					var player = CrossSimpleAudioPlayer.Current;
					// Preloads the current song's audio into the shared player so playback can
					// start as soon as the page opens; a failure ends the load.
					await OGGtoWAVConverter.PlatformLoad(player, await ContentSelection.CurrentSong?.Track.GetAudio());
				}
				catch (Exception ex)
				{
					Log.Error(ex, ex.Message);
					return;
				}
			}

			if (!cancellationToken.IsCancellationRequested)
			{
				// Branch order matters: Thumboxer first, then a Go device with non-video content,
				// then a Go device with video content (notes only, no length), and otherwise an
				// upload to the head unit.
				if (IsThumboxer)
				{
					var nextPageParams = new NavigationParameters();
					try {
						var track = await ContentSelection.CurrentSong?.Track.GetNotes(userService.Preferences.SouthpawMode, ContentSelection.CurrentSong?.Difficulty ?? 0, cancellationToken, false);

						// nameof(track) makes the parameter key "track", which the playback pages
						// read.
						nextPageParams.Add(nameof(track), track);
						nextPageParams.Add("trackLength", TimeDisplay.SecondsToClockString(ContentSelection.CurrentSong?.Track.LengthSeconds ?? 0));
					} catch (Exception ex)
					{
						Log.Error(ex, ex.Message);
						return;
					}
					await NavigateAsync("Playback_Thumboxer", nextPageParams);
				}
				else if(ApiClientBase.DeviceType == DeviceType.Go
					&& !(ContentSelection.CurrentSong?.Track != null && Galnovik.Services.Content.ContentTypes.HasProperty(ContentSelection.CurrentSong.Track.WorkoutType, Properties.IsVideo)))
                {
					var nextPageParams = new NavigationParameters();

					try
					{
						var track =
						await ContentSelection.CurrentSong?.Track.GetNotes(userService.Preferences.SouthpawMode, ContentSelection.CurrentSong?.Difficulty ?? 0, cancellationToken, false);

						nextPageParams.Add(nameof(track), track);
						nextPageParams.Add("trackLength", TimeDisplay.SecondsToClockString(ContentSelection.CurrentSong?.Track.LengthSeconds ?? 0));
					}
					catch (Exception ex)
					{
						Log.Error(ex, ex.Message);
						return;
					}

					await NavigateAsync("Playback_GO", nextPageParams);
				}
				else if(ApiClientBase.DeviceType == DeviceType.Go)
                {
					var nextPageParams = new NavigationParameters();
					try
					{
						var track =
						await ContentSelection.CurrentSong?.Track.GetNotes(userService.Preferences.SouthpawMode, ContentSelection.CurrentSong?.Difficulty ?? 0, cancellationToken, false);

						nextPageParams.Add(nameof(track), track);
					}
					catch (Exception ex)
					{
						Log.Error(ex, ex.Message);
						return;
					}

					await NavigateAsync("Playback_GO_Video", nextPageParams);
				}
				else
				{
					// A new reporter per load, so a handler from an earlier load isn't attached to
					// it.
					uploadProgress = new Progress<LoadProgress>();

					try
					{
						var wiTransport = headUnitService.HeadUnitTransport;
						var notes =
						await ContentSelection.CurrentSong?.Track.GetNotes(userService.Preferences.SouthpawMode, ContentSelection.CurrentSong?.Difficulty ?? 0, cancellationToken, false);

						var device_knows_next_track =
							await wiTransport.UploadTrack(notes, uploadProgress, loadTrackCancel.Token, ContentSelection.CurrentSong?.Difficulty ?? 0);

						// A disconnected response ends the load through OnDeviceDisconnect.
						// Otherwise OnTrackNotesLoaded is attached and navigates once enough notes
						// have arrived.
						if (device_knows_next_track.State == DeviceResponse.States.Disconnected)
						{
							OnDeviceDisconnect();
						}
						else
						{
							uploadProgress.ProgressChanged += OnTrackNotesLoaded;
						}
					}
					catch (Exception ex)
					{
						Log.Error(ex, ex.Message);
						return;
					}
				}
			}
		}

		/// <summary>
		/// Called on upload progress; a cancelled load (after GoBack) ignores it.
		/// </summary>
		private void OnTrackNotesLoaded(object sender, LoadProgress progress)
		{
			if (loadTrackCancel.Token.IsCancellationRequested)
			{
				return;
			}

			// Navigates once 14 notes are loaded or the upload finishes. For example, 10 of 10
			// navigates at completion, and 14 of 200 navigates early.
			if (progress.NotesLoaded >= 14 || progress.NotesLoaded == progress.NotesToLoad)
			{
				if (IsThumboxer)
				{
					NavigateAsync("Playback_Thumboxer");
				}
				else
				{
					// Detached before navigating so later progress reports don't start playback a
					// second time.
					uploadProgress.ProgressChanged -= OnTrackNotesLoaded;

					NavigateAsync(NotVideo ? "Playback_PunchTracks" : "Playback_Video");
				}
			}
		}

		private Galnovik.Services.Gameplay.SessionResult result;

		/// <summary>
		/// Lazily caches PlaybackService.currentResult on first read. Later changes to the
		/// service's result don't reach this screen, and a null result is read again on the next
		/// access.
		/// </summary>
		private Galnovik.Services.Gameplay.SessionResult Result
		{
			get
			{
				if (result == null)
				{
					result = PlaybackService.currentResult;
				}

				return result;
			}
		}
	}
}
