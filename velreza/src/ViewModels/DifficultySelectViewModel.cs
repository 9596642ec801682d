/*
 * Drives a screen where the user reviews one or more queued tracks, picks a difficulty and a
 * playlist delay, reorders or removes tracks, views leaderboards and starts playback. The
 * constructor wires ReactiveUI commands and derived properties from the shared static state in
 * ContentSelection and PlaybackService and from the head-unit connection streams. Advance checks
 * network, connection and premium state on a background task, then LoadTrack loads audio and notes
 * and navigates to the playback page that fits the device and workout type. On the head-unit path,
 * navigation waits for upload progress in OnTrackNotesLoaded. loadTrackCancel is recreated in
 * OnNavigatedTo, read by the load steps and cancelled by GoBack.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using velreza.Analytics;
using velreza.Controls;
using velreza.Infrastructure;
using Galnovik;
using Galnovik.Api.Client;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services.Content;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.HeadUnit.Data;
using Galnovik.Services.User;
using Plugin.SimpleAudioPlayer;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using Xamarin.Essentials;
using Xamarin.Forms;
using Application = Xamarin.Forms.Application;

#endregion

namespace velreza.ViewModels
{
    /// <summary>
    /// Serves as a base class: the `this is MatchPreplayViewModel` checks change the button label,
    /// add match analytics and a status update when starting, and clear the current match when
    /// going back.
    /// </summary>
    public class DifficultySelectViewModel : TopBarViewModelBase
    {
        /// <summary>
        /// Provides the head-unit transport and the left and right GO transports; their connection
        /// streams feed ButtonText and decide whether Advance must route to device selection first.
        /// </summary>
        private readonly IBluetoothService headUnitService;

        /// <summary>
        /// Recreated on every OnNavigatedTo, so a cancel from an earlier GoBack does not block a
        /// later start. Its token guards LoadTrack, the head-unit upload and OnTrackNotesLoaded.
        /// </summary>
        private CancellationTokenSource loadTrackCancel;
        /// <summary>
        /// Created once in the constructor and cancelled in OnNavigatedFrom; TryScan passes its
        /// token to the in-range scan.
        /// </summary>
        private CancellationTokenSource brScanCancel;

        /// <summary>
        /// Set by DragStartedCommand and read by both drop handlers as the track to move.
        /// </summary>
        private Content contentBeingDragged;

        private bool isThumboxer;

        private bool doneNavigating;

        /// <summary>
        /// Guards against starting twice: Advance and SetAllDifficulties return early while it is
        /// true. Advance sets it, and it is cleared again by OnNavigatedTo or by an audio load
        /// failure.
        /// </summary>
        private bool loading;

        /// <summary>
        /// Each difficulty passed to SetAllDifficulties is pushed here and becomes
        /// SelectedDifficulty, which reads -1 until the first value arrives.
        /// </summary>
        private readonly Subject<int> nextDifficulty = new Subject<int>();

        private readonly ObservableAsPropertyHelper<string> subtitle;

        private bool notVideo;

        private readonly ObservableAsPropertyHelper<bool> hasExpert;

        private readonly ObservableAsPropertyHelper<string> buttonText;

        private readonly ObservableAsPropertyHelper<string> selectionTime;
        
        private readonly ObservableAsPropertyHelper<int> selectedDifficulty;
        
        /// <summary>
        /// Adds 100 or subtracts 100 from the difficulty depending on the toggle, so flipping
        /// ToggleLeaderboardUpdate changes the value even when the difficulty stays the same. For
        /// example, difficulty 2 gives 102 or -98.
        /// </summary>
        private readonly ObservableAsPropertyHelper<int> forceLeaderboardUpdate;
        
        private bool toggleLeaderboardUpdate;

        private ReactiveCommand<Unit, Unit> advanceCommand;
        private ReactiveCommand<int, Unit> changeDifficultyCommand;
        private ReactiveCommand<int, Unit> changeDelayCommand;

        private ReactiveCommand<Content, Unit> removeContentCommand;

        private ReactiveCommand<Unit, Unit> inDepthLeaderboardCommand;
        
        private ReactiveCommand<Content, Unit> dragStartedCommand;
        private ReactiveCommand<Content, Unit> topDropCommand;
        private ReactiveCommand<Content, Unit> bottomDropCommand;

        private readonly ObservableAsPropertyHelper<bool> showDescription;
        private readonly ObservableAsPropertyHelper<bool> showEquipment;
        private readonly ObservableAsPropertyHelper<bool> showFeaturedMusic;
        private readonly ObservableAsPropertyHelper<bool> showTimePill;

        /// <summary>
        /// Kept in the same order as ContentSelection.SelectedSongs, so RemoveSong and the reorder
        /// handlers can apply one index to both collections.
        /// </summary>
        private ObservableCollection<Content> listViewSelectedSongs = new ObservableCollection<Content>();
        
        /// <summary>
        /// Created for each head-unit upload. OnTrackNotesLoaded is attached only after UploadTrack
        /// returns without a disconnect.
        /// </summary>
        private Progress<LoadProgress> uploadProgress;

        /// <summary>
        /// Holds the parameters received while reconnecting and passes them to the playback page
        /// that OnTrackNotesLoaded opens; otherwise it stays an empty set.
        /// </summary>
        private INavigationParameters reconnectParameters = new NavigationParameters();

        /// <summary>
        /// Cleared once head-unit progress starts arriving. From then on GoBack no longer cancels
        /// loadTrackCancel, so the upload and its navigation run to completion.
        /// </summary>
        private bool canGoBack = true;
        
        public IUserService UserService { get; private set; }

        public IContentService ContentService { get; private set; }
        
        public bool IsThumboxer
        {
            get => isThumboxer;
            set => this.RaiseAndSetIfChanged(ref isThumboxer, value);
        }
        
        public bool IsRound
        {
            get => PlaybackService.currentRound != null;
        }
        
        public bool DoneNavigating
        {
            get => doneNavigating;
            set => this.RaiseAndSetIfChanged(ref doneNavigating, value);
        }

        public bool Loading
        {
            get => loading;
            set => this.RaiseAndSetIfChanged(ref loading, value);
        }

        public override bool HasBackButton => true;

        public override bool HasSettingsCog => true;

        public override string Subtitle => subtitle.Value;

        /// <summary>
        /// Shows a fixed heading while a community round is active, otherwise the current track's
        /// page title, or null with no current song.
        /// </summary>
        public override string Title =>
            PlaybackService.currentRound != null ? "CHALLENGES" : ContentSelection.CurrentSong?.Track.PageTitle;

        public string TrackName
        {
            // For tracks other than Punchcode whose name contains '•', keeps only the trimmed text
            // before the first '•'. For example, "Warmup • Remix" becomes "Warmup". Punchcode
            // tracks keep their full name, and the result is null when there is no current song.
            get => ContentSelection.CurrentSong?.Track.WorkoutType != ContentTypes.WorkoutTypes.Punchcode &&
                   ContentSelection.CurrentSong?.Track.Name.Contains('•') == true
                ? ContentSelection.CurrentSong?.Track.Name.Split('•')[0].Trim()
                : ContentSelection.CurrentSong?.Track.Name;
        }

        public string TrackArtist => ContentSelection.CurrentSong?.Track.Artist;

        public string TrackDescription => TrackDescriptionObject.Description;
        
        public string TrackEquipment => TrackDescriptionObject.Equipment;
        
        public string TrackFeaturedMusic => TrackDescriptionObject.FeaturedMusic;

        /// <summary>
        /// Falls back to an empty WorkoutDescription, so the three description properties above can
        /// be read with no current song or no description.
        /// </summary>
        public WorkoutDescription TrackDescriptionObject =>
            ContentSelection.CurrentSong?.Track?.Description ?? new WorkoutDescription();

        public ImageSource TrackArt => ContentSelection.CurrentSong?.Track.ImageURL;

        public Aspect ArtAspect => ContentSelection.CurrentSong?.Track.GetAspect() ?? Aspect.AspectFit;

        /// <summary>
        /// Wraps the clock string in &lt;b&gt; markup; a missing song counts as 0 seconds.
        /// </summary>
        public string TimeSum => $"<b>{TimeDisplay.SecondsToClockString(ContentSelection.CurrentSong?.Track.LengthSeconds ?? 0)}</b>";

        public bool NotVideo
        {
            get => notVideo;
            set => this.RaiseAndSetIfChanged(ref notVideo, value);
        }

        /// <summary>
        /// Reads and writes the stored preference directly. The analytics call receives the new and
        /// old values before the overwrite, and the change notification lets SelectionTime
        /// recompute.
        /// </summary>
        public int SelectedDelay
        {
            get => UserService.Preferences.PlaylistDelay;
            set
            {
                AnalyticsClient.SettingChanged(value, UserService.Preferences.PlaylistDelay, nameof(UserService.Preferences.PlaylistDelay));
                UserService.Preferences.PlaylistDelay = value;
                this.RaisePropertyChanged();
            }
        }
        
        public bool Premium => ContentSelection.CurrentSong != null && ContentSelection.CurrentSong.Track.Premium;
        
        /// <summary>
        /// True only with two or more queued songs; it switches the button to the "Play N Tracks"
        /// label and hides the leaderboard.
        /// </summary>
        public bool MultiStack => ContentSelection.SelectedSongs.Count() > 1;

        public ObservableCollection<Content> ListViewSelectedSongs
        {
            get => listViewSelectedSongs;
            set => this.RaiseAndSetIfChanged(ref listViewSelectedSongs, value);
        }

        /// <summary>
        /// Builds a new list on each read. Observers of this property update only when it is raised
        /// explicitly, which RemoveSong does.
        /// </summary>
        public IEnumerable<Content> SelectedSongs => ContentSelection.SelectedSongs.Select(x => x.Track).ToList();

        public bool HasExpert => hasExpert.Value;

        public string ButtonText => buttonText.Value;

        public string SelectionTime => selectionTime.Value;

        public ReactiveCommand<Unit, Unit> AdvanceCommand
        {
            get => advanceCommand;
            set => advanceCommand = value;
        }

        public ReactiveCommand<int, Unit> ChangeDifficultyCommand
        {
            get => changeDifficultyCommand;
            set => changeDifficultyCommand = value;
        }

        public ReactiveCommand<int, Unit> ChangeDelayCommand
        {
            get => changeDelayCommand;
            set => changeDelayCommand = value;
        }

        public ReactiveCommand<Content, Unit> RemoveContentCommand
        {
            get => removeContentCommand;
            set => removeContentCommand = value;
        }

        public ReactiveCommand<Unit, Unit> InDepthLeaderboardCommand
        {
            get => inDepthLeaderboardCommand;
            set => inDepthLeaderboardCommand = value;
        }

        public ReactiveCommand<Content, Unit> DragStartedCommand
        {
            get => dragStartedCommand;
            set => dragStartedCommand = value;
        }

        public ReactiveCommand<Content, Unit> TopDropCommand
        {
            get => topDropCommand;
            set => topDropCommand = value;
        }

        public ReactiveCommand<Content, Unit> BottomDropCommand
        {
            get => bottomDropCommand;
            set => bottomDropCommand = value;
        }

        public int SelectedDifficulty => selectedDifficulty.Value;
     
        public int ForceLeaderboardUpdate => forceLeaderboardUpdate.Value;

        public bool ToggleLeaderboardUpdate
        {
            get => toggleLeaderboardUpdate;
            set => this.RaiseAndSetIfChanged(ref toggleLeaderboardUpdate, value);
        }

        /// <summary>
        /// Leaderboards appear only for a single queued track that is not a tutorial and whose game
        /// type is not Thumboxer, Endurance or GoVideo; UpdateLeaderboard returns null otherwise.
        /// </summary>
        public bool ShowLeaderboard =>
            !MultiStack
            && PlaybackService.gameType != ContentTypes.WorkoutTypes.Thumboxer
            && PlaybackService.gameType != ContentTypes.WorkoutTypes.Endurance
            && PlaybackService.gameType != ContentTypes.WorkoutTypes.GoVideo
            && !PlaybackService.isTutorialTrack;

        public bool ShowDescription => showDescription.Value;
        
        public bool ShowEquipment => showEquipment.Value;
        
        public bool ShowFeaturedMusic => showFeaturedMusic.Value;
        
        public bool ShowTimePill => showTimePill.Value;
        
        public DifficultySelectViewModel(
            INavigationService _navigation,
            IContentService contentService,
            IUserService userService,
            IBluetoothService headUnitService
        ) : base(_navigation)
        {
            UserService = userService;
            ContentService = contentService;
            this.headUnitService = headUnitService;

            // Command bindings
            AdvanceCommand = ReactiveCommand.Create(Advance);
            // A changed difficulty applies to every queued song, not only the current one.
            ChangeDifficultyCommand = ReactiveCommand.Create<int>(SetAllDifficulties);
            ChangeDelayCommand = ReactiveCommand.Create<int>(SetDelay);
            RemoveContentCommand = ReactiveCommand.Create<Content>(RemoveSong);

            InDepthLeaderboardCommand = ReactiveCommand.CreateFromTask(GoToInDepthLeaderboard);

            // Replaces the base back command so that going back runs this class's GoBack, which
            // cancels an ongoing load and clears a pending match.
            BackCommand = ReactiveCommand.CreateFromTask(async () => await GoBack());

            // Only records the dragged item; the drop commands below do the move.
            DragStartedCommand = ReactiveCommand.Create<Content>(content => contentBeingDragged = content);
            TopDropCommand = ReactiveCommand.Create<Content>(ResorderSongAbove);
            BottomDropCommand = ReactiveCommand.Create<Content>(ResorderSongBelow);
            
            // Reactive expressions
            selectedDifficulty = nextDifficulty
                .StartWith(-1)
                .ToProperty(this, x => x.SelectedDifficulty);
            
            // Created before any scan can run, because OnNavigatedFrom cancels it unconditionally.
            brScanCancel = new CancellationTokenSource();
            
            // CombineLatest emits once every source has produced a value, then recomputes the
            // label whenever loading, connection, Thumboxer or selection state changes.
            buttonText = Observable.CombineLatest(
                    this.WhenAnyValue(x => x.Loading),
                    headUnitService.HeadUnitTransport.OnDeviceInRange,
                    this.WhenAnyValue(x => x.IsThumboxer),
                    headUnitService.HeadUnitTransport.OnConnected,
                    headUnitService.GOTransport.OnConnected('L'),
                    headUnitService.GOTransport.OnConnected('R'),
                    this.WhenAnyValue(x => x.SelectedSongs), 
                    GetButtonText)
                .ToProperty(this, x => x.ButtonText);
            
            // Skipped while no song is current. Otherwise the priority is Thumboxer, then a
            // community round, then the workout type's name, or empty when the track is null.
            subtitle = this.WhenAnyValue(x => x.IsThumboxer).Where(_ => ContentSelection.CurrentSong != null)
                .Select(x => x ? "Thumboxer" : PlaybackService.currentRound != null ? "COMMUNITY ROUND" : ContentSelection.CurrentSong.Track == null ? string.Empty : ContentTypes.ToString(ContentSelection.CurrentSong.Track.WorkoutType))
                .ToProperty(this, x => x.Subtitle);

            // True with no current song or with a workout type that lacks the Video property; it
            // decides audio preloading, the difficulty restore and which description pills show.
            NotVideo = ContentSelection.CurrentSong == null ||
                       !ContentTypes.HasProperty(ContentSelection.CurrentSong.Track.WorkoutType, ContentTypes.Properties.Video);

            // Example: with LastDifficulty 4, MaxDifficulty 3 and PROD false, the saved value
            // drops to 3; with PROD true it drops to 2. The restored value is then applied to
            // every queued song.
            if (NotVideo && PlaybackService.currentMatch == null)
            {
                // A saved difficulty above 2 is reset when PROD is set, when there is no
                // MaxDifficulty, or when MaxDifficulty is below the saved value. Under PROD, or
                // with no MaxDifficulty, it drops to 2, otherwise to MaxDifficulty.
                if (userService.Preferences.LastDifficulty > 2 &&
                    (PROD || ContentSelection.MaxDifficulty == null || ContentSelection.MaxDifficulty < userService.Preferences.LastDifficulty))
                {
                    // MaxDifficulty.Value is only read when PROD is false and MaxDifficulty is set.
                    userService.Preferences.LastDifficulty = PROD || ContentSelection.MaxDifficulty == null ? 2 : ContentSelection.MaxDifficulty.Value;
                }

                // Loading is still false at construction, so this call always runs and also seeds
                // SelectedDifficulty.
                SetAllDifficulties(userService.Preferences.LastDifficulty);
            }

            // Re-evaluated each time SelectedSongs is raised. A null MaxDifficulty makes the
            // lifted comparison false.
            hasExpert = this.WhenAnyValue(x => x.SelectedSongs)
                .Select(x => ContentSelection.MaxDifficulty > 2 && !PROD)
                .ToProperty(this, x => x.HasExpert);

            // Until the first difficulty arrives, SelectedDifficulty is -1, so the first value is
            // -101 with the toggle off.
            forceLeaderboardUpdate = this.WhenAnyValue(x => x.SelectedDifficulty)
                .CombineLatest(this.WhenAnyValue(x => x.ToggleLeaderboardUpdate),
                    (difficulty, toggle) => difficulty + (toggle ? 100 : -100))
                .ToProperty(this, x => x.ForceLeaderboardUpdate);

            // Description, equipment and featured-music pills show only for video workouts
            // (NotVideo false) whose text is not empty.
            showDescription = this.WhenAnyValue(x => x.NotVideo)
                .Select(x => !x && !string.IsNullOrEmpty(TrackDescription))
                .ToProperty(this, x => x.ShowDescription);
            
            showEquipment = this.WhenAnyValue(x => x.NotVideo)
                .Select(x => !x && !string.IsNullOrEmpty(TrackEquipment))
                .ToProperty(this, x => x.ShowEquipment);
            
            showFeaturedMusic = this.WhenAnyValue(x => x.NotVideo)
                .Select(x => !x && !string.IsNullOrEmpty(TrackFeaturedMusic))
                .ToProperty(this, x => x.ShowFeaturedMusic);
            
            // StartWith seeds the saved delay. The total is the sum of the track lengths plus one
            // delay between each pair. Example: tracks of 180, 200 and 220 seconds with a delay of
            // 10 give 600 + 2 × 10 = 620 seconds.
            selectionTime = this.WhenAnyValue(x => x.SelectedDelay).StartWith(userService.Preferences.PlaylistDelay)
                .CombineLatest(this.WhenAnyValue(x => x.SelectedSongs),
                    (selectedDelay, selectedSongs) =>
                    {
                        int selectionTimeInSeconds = 0;
                        foreach (var song in selectedSongs)
                        {
                            selectionTimeInSeconds += song.LengthSeconds;
                        }
                        
                        selectionTimeInSeconds += ((selectedSongs.Count() - 1) * selectedDelay);

                        return TimeDisplay.SecondsToClockString(selectionTimeInSeconds);
                    })
                .ToProperty(this, x => x.SelectionTime);

            // True only for the "Play N Tracks" label from GetButtonText, so the time pill shows
            // just for several queued tracks that need no pairing.
            showTimePill = this.WhenAnyValue(x => x.ButtonText)
                .Select(x => x.StartsWith("Play"))
                .ToProperty(this, x => x.ShowTimePill);
            
            // Built once from the selection in the same order; later changes are applied to both
            // collections by hand.
            ListViewSelectedSongs = new ObservableCollection<Content>(ContentSelection.SelectedSongs.Select(x => x.Track).ToList());
        }
        
        /// <summary>
        /// Resets per-visit state: game mode, a fresh load token, and Loading cleared so the start
        /// button works after returning. When PlaybackService reports reconnecting, the parameters
        /// are kept and playback restarts at once without user input.
        /// </summary>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            IsThumboxer = PlaybackService.gameType == ContentTypes.WorkoutTypes.Thumboxer;
            
            loadTrackCancel = new CancellationTokenSource();
            Loading = false;
            DoneNavigating = true;
            
            if (PlaybackService.reconnecting)
            {
                reconnectParameters = parameters;
                Advance();
            }
        }

        /// <summary>
        /// Waits for the head unit to come in range under brScanCancel, which OnNavigatedFrom
        /// cancels. On failure it logs, shows an alert on the main thread and then navigates back.
        /// </summary>
        private async void TryScan()
        {
            try
            {
                await headUnitService.HeadUnitTransport.DeviceInRange(brScanCancel.Token);
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                
                await Device.InvokeOnMainThreadAsync(async () => await Application.Current.MainPage.DisplayAlert("Bluetooth Error", "Galnovik requires Bluetooth. Ensure Bluetooth is turned on to connect.", "OK"));
                await GoBack();
            }
        }

        /// <summary>
        /// Stops any pending in-range scan once the page is left.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);

            brScanCancel?.Cancel();
        }

        /// <summary>
        /// Ignored while loading, so difficulty cannot change between the start and notes being
        /// fetched. It writes each queued song, the saved preference and the SelectedDifficulty
        /// stream.
        /// </summary>
        public void SetAllDifficulties(int newDifficulty)
        {
            if (Loading)
                return;
            
            foreach (var song in ContentSelection.SelectedSongs)
                song.Difficulty = newDifficulty;
            
            UserService.Preferences.LastDifficulty = newDifficulty;
            nextDifficulty.OnNext(newDifficulty);
        }

        public void SetDelay(int newDelay)
        {
            SelectedDelay = newDelay;
        }

        /// <summary>
        /// Checks are ordered. Offline or local-only access with a head unit connected, or in
        /// Thumboxer mode, reports lost internet and stops. The Loading check prevents a second
        /// start. The remaining steps run on a background task and end with LoadTrack.
        /// </summary>
        private void Advance()
        {
            if (Connectivity.NetworkAccess == NetworkAccess.None || Connectivity.NetworkAccess == NetworkAccess.Local)
            {
                if (headUnitService.HeadUnitTransport.Connected || IsThumboxer)
                {
                    InternetLost();
                    return;
                }
            }

            if (Loading)
                return;

            Task.Run(async () =>
            {
                // video workouts go straight to video playback
                if (PlaybackService.gameType == ContentTypes.WorkoutTypes.GoVideo)
                {
                    await NavigateAsync("Playback_Video", null, false);
                    return;
                }
                // Without a connected device (and outside Thumboxer mode), the user is sent to
                // device selection. The route lets that page return here.
                if (!headUnitService.EitherConnected && !IsThumboxer)
                {
                    // The route is the class name minus its "ViewModel" suffix; for example,
                    // "DifficultySelectViewModel" gives "DifficultySelect", and a subclass yields
                    // its own name.
                    var clazz = GetType().Name;
                    var deviceSelectParameters = new NavigationParameters
                    {
                        {"route", clazz.Substring(0, clazz.Length - "ViewModel".Length)}
                    };
                    
                    // For video content the device page also receives the playback page to open
                    // after pairing.
                    if (!NotVideo) deviceSelectParameters.Add("gamemode", "Playback_Video");
                        
                    await NavigateAsync("DeviceSelect", deviceSelectParameters, true);
                    return;
                }
                // Queued premium tracks require a premium account, except in Thumboxer mode.
                if (!IsThumboxer && !UserService.Account.Premium && ContentSelection.SelectedPremium)
                {
                    await NavigateAsync("PremiumBlocker", null, true);
                    return;
                }
                
                // Set before any awaited load work, so a repeated tap returns at the Loading
                // check.
                Loading = true;

                if (this is MatchPreplayViewModel)
                {
                    AnalyticsClient.AcceptChallenge(ContentSelection.CurrentSong, PlaybackService.currentMatch);
                
                    // The match status is set to PendingSelf before the track is loaded.
                    await UserService.WorkoutHistory
                        .UpdateMatch(new UpdateMatchRequest {id = PlaybackService.currentMatch.id, status = ChallengeStatus.PendingSelf.ToString()});
                }
                
                if (PlaybackService.currentRound != null)
                {
                    AnalyticsClient.StartRound(PlaybackService.currentRound, UserService.Preferences.LastDifficulty);
                }
            
                await LoadTrack(ContentSelection.CurrentSong?.Track, loadTrackCancel.Token);
            });
        }

        /// <summary>
        /// Cancellation is checked before and after the audio step, so a GoBack during audio
        /// loading stops navigation. It then branches three ways: Thumboxer playback, GO device
        /// playback, or a head-unit upload. The notes use the current song's difficulty and the
        /// user's southpaw preference.
        /// </summary>
        private async Task LoadTrack(Content t, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return;
            
            if (NotVideo)
            {
                try
                {
                    // Audio is preloaded into the shared player only for workouts that are not
                    // video.
                    var mediaPlayer = CrossSimpleAudioPlayer.Current;
                    var audioStream = await ContentSelection.CurrentSong?.Track.GetAudio();
                    await OGGtoWAVConverter.PlatformLoad(mediaPlayer, audioStream);
                    mediaPlayer = null;
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);
                    // If the audio fails to load, navigation is skipped and Loading is cleared.
                    Loading = false;
                    return;
                }
            }
            
            if (cancellationToken.IsCancellationRequested)
                return;
            
            // Thumboxer mode receives the notes and the formatted length and skips any device
            // upload.
            if (IsThumboxer)
            {
                NavigationParameters navigationParams = new NavigationParameters();
                navigationParams.Add("track",
                    await ContentSelection.CurrentSong?.Track.GetNotes(UserService.Preferences.SouthpawMode,
                        ContentSelection.CurrentSong?.Difficulty ?? 0, cancellationToken));
                navigationParams.Add("trackLength", TimeDisplay.SecondsToClockString(ContentSelection.CurrentSong?.Track.LengthSeconds ?? 0));
                await NavigateAsync("Playback_Thumboxer", navigationParams, false);
            }
            else if (ApiClientBase.DeviceType == DeviceType.GalnovikGo)
            {
                // On a GO device, content that is not video (or has no track) opens Playback_GO
                // with notes and length; video content opens Playback_GO_Video with notes only.
                if (ContentSelection.CurrentSong?.Track == null || !ContentTypes.HasProperty(ContentSelection.CurrentSong.Track.WorkoutType, ContentTypes.Properties.Video)) {
                    NavigationParameters navigationParams = new NavigationParameters();
                    navigationParams.Add("track",
                        await ContentSelection.CurrentSong?.Track.GetNotes(UserService.Preferences.SouthpawMode,
                            ContentSelection.CurrentSong?.Difficulty ?? 0, cancellationToken));
                    navigationParams.Add("trackLength", TimeDisplay.SecondsToClockString(ContentSelection.CurrentSong?.Track.LengthSeconds ?? 0));
                    await NavigateAsync("Playback_GO", navigationParams, false);
                } else {
                    NavigationParameters navigationParams = new NavigationParameters();
                    navigationParams.Add("track", await ContentSelection.CurrentSong?.Track.GetNotes(UserService.Preferences.SouthpawMode, ContentSelection.CurrentSong?.Difficulty ?? 0, cancellationToken));
                    await NavigateAsync("Playback_GO_Video", navigationParams, false);
                }
            }
            else
            {
                // The head unit receives the real difficulty only for workouts with the Terrain
                // property; otherwise 0 is sent. For example, a Terrain track at difficulty 3
                // sends 3, and any other track sends 0.
                uploadProgress = new Progress<LoadProgress>();
                var headUnit = this.headUnitService.HeadUnitTransport;
                var response = await headUnit.UploadTrack(
                  await ContentSelection.CurrentSong?.Track.GetNotes(UserService.Preferences.SouthpawMode,
                        (ContentSelection.CurrentSong?.Track != null && ContentTypes.HasProperty(ContentSelection.CurrentSong.Track.WorkoutType, ContentTypes.Properties.Terrain)) ? ContentSelection.CurrentSong?.Difficulty ?? 0 : 0, cancellationToken),
                    uploadProgress, loadTrackCancel.Token,
                    (ContentSelection.CurrentSong?.Track != null && ContentTypes.HasProperty(ContentSelection.CurrentSong.Track.WorkoutType, ContentTypes.Properties.Terrain)) ? ContentSelection.CurrentSong?.Difficulty ?? 0 : 0);

                // A disconnect reported by the upload goes to the disconnect handling; otherwise
                // navigation waits for progress events.
                if (response.State == DeviceResponse.States.Disconnected)
                {
                    OnDeviceDisconnect();
                }
                else
                {
                    uploadProgress.ProgressChanged += OnTrackNotesLoaded;
                }
            }
        }
        
        /// <summary>
        /// Cancels an ongoing load unless the head unit has already started reporting progress, and
        /// clears the current match for the match subclass before navigating back.
        /// </summary>
        private async Task GoBack(INavigationParameters aNavigationParams = null)
        {
            if (canGoBack)
                loadTrackCancel?.Cancel();
            
            if (this is MatchPreplayViewModel)
                PlaybackService.currentMatch = null;
            
            await base.GoBack(null);
        }
        
        /// <summary>
        /// Navigation starts once 14 notes are loaded or all notes are in, whichever comes first.
        /// For example, a 5-note track navigates at 5 of 5, and a 100-note track at 14 of 100.
        /// </summary>
        private void OnTrackNotesLoaded(object sender, LoadProgress progress)
        {
            if (loadTrackCancel.Token.IsCancellationRequested)
                return;
            
            // From the first progress event on, back navigation leaves the upload running.
            canGoBack = false;

            if (progress.NotesLoaded >= 14 || progress.NotesLoaded == progress.NotesToLoad)
            {
                if (IsThumboxer)
                {
                    NavigateAsync("Playback_Thumboxer", null, false);
                }
                else
                {
                    // Detached before navigating so later progress events cannot trigger a second
                    // navigation.
                    uploadProgress.ProgressChanged -= OnTrackNotesLoaded;
                    NavigateAsync(NotVideo ? "Playback_PunchTracks" : "Playback_Video", reconnectParameters, false);
                }
            }
        }

        /// <summary>
        /// The checks are ordered: loading, then the base label (Match or Workout, or "Play N
        /// Tracks" for several tracks). GoVideo and Thumboxer need no pairing. A GO device needs
        /// both the left and the right side. Otherwise the head unit must be connected. For
        /// example, three tracks with a connected head unit give "Play 3 Tracks".
        /// </summary>
        private string GetButtonText(bool loading, bool deviceInRange, bool thumboxer, bool headUnitConnected,
            bool goLeftConnected, bool goRightConnected, IEnumerable<Content> selectedSongs)
        {
            if (loading)
                return "Loading...";

            var start = "Start " + (this is MatchPreplayViewModel ? "Match" : "Workout");

            if (MultiStack)
            {
                var count = selectedSongs.Count();
                start = string.Format("Play {0} Track{1}", count, count == 1 ? string.Empty : "s");
            }

            if (PlaybackService.gameType == ContentTypes.WorkoutTypes.GoVideo || thumboxer)
                return start;

            if (Galnovik.Api.Client.ApiClientBase.DeviceType == DeviceType.GalnovikGo)
                return goLeftConnected && goRightConnected ? start : "Pair LB Go";
            
            return headUnitConnected ? start : "Pair Galnovik";
        }

        /// <summary>
        /// Exposes UpdateLeaderboard as a delegate, so the view can request a fresh fetch when
        /// ForceLeaderboardUpdate changes.
        /// </summary>
        public Func<Task<AllFollowingLeaderboardGroup>> LeaderboardUpdate => UpdateLeaderboard;

        private List<LeaderboardUser> allLeaderboard = new List<LeaderboardUser>();
        private List<LeaderboardUser> followOnlyLeaderboard = new List<LeaderboardUser>();
        
        /// <summary>
        /// Returns null when leaderboards are hidden or when the track id does not parse or is 0.
        /// Otherwise it fetches the all-users list and then the follow-only list, one after the
        /// other, at the current song's difficulty (0 with no song). A null result leaves that
        /// group property unset.
        /// </summary>
        public async Task<AllFollowingLeaderboardGroup> UpdateLeaderboard()
        {
            // Return null if leaderboard shouldn't be shown.
            if (!ShowLeaderboard)
                return null;
            
            AllFollowingLeaderboardGroup retVal = new AllFollowingLeaderboardGroup();

            var contentId = 0;
            if (!int.TryParse(ContentSelection.CurrentSong?.Track?.Id, out contentId) || contentId == 0)
            {
                return null;
            }

            // Get All Leaderboard
            List<LeaderboardUser> newLeaderboard =
                await ContentService.GetLeaderboard(contentId, ContentSelection.CurrentSong?.Difficulty ?? 0, false);
            allLeaderboard = newLeaderboard;

            if (allLeaderboard != null)
            {
                retVal.AllLeaderboard = allLeaderboard;
            }

            // Get Followers Only Leaderboard
            newLeaderboard = await ContentService.GetLeaderboard(contentId, ContentSelection.CurrentSong?.Difficulty ?? 0, true);
            followOnlyLeaderboard = newLeaderboard;
            
            if (followOnlyLeaderboard != null)
            {
                retVal.FollowOnlyLeaderboard = followOnlyLeaderboard;
            }
            return retVal;
        }

        /// <summary>
        /// Opens the detailed leaderboard without parameters.
        /// </summary>
        private async Task GoToInDepthLeaderboard()
        {
            await NavigateAsync("InDepthLeaderboard", null, false);
        }

        /// <summary>
        /// The index from ContentSelection also applies to ListViewSelectedSongs because both are
        /// kept in the same order. Remaining songs are renumbered. When one track is left, its
        /// details are refreshed before UpdateUI(100). Raising SelectedSongs recomputes the button
        /// text, the selection time and HasExpert. Errors are logged here because the method is
        /// async void.
        /// </summary>
        private async void RemoveSong(Content refTrack)
        {
            try
            {
                int alreadyIn = ContentSelection.GetIndex(refTrack);
                if (alreadyIn != -1)
                {
                    ContentSelection.RemoveAt(alreadyIn);
                    ListViewSelectedSongs.RemoveAt(alreadyIn);
                    foreach (var song in ListViewSelectedSongs)
                    {
                        song.UpdateNumInPlaylist();
                    }

                    if (!MultiStack)
                    {
                        this.RaisePropertyChanged(nameof(TrackName));
                        this.RaisePropertyChanged(nameof(TrackArtist));
                        this.RaisePropertyChanged(nameof(TrackArt));
                        this.RaisePropertyChanged(nameof(TimeSum));
                        await UpdateUI(100);
                    }

                    this.RaisePropertyChanged(nameof(SelectedSongs));
                    this.RaisePropertyChanged(nameof(MultiStack));
                    this.RaisePropertyChanged(nameof(ShowLeaderboard));
                    // Fetches the leaderboard of the track left; while several are queued there is none.
                    ToggleLeaderboardUpdate = !ToggleLeaderboardUpdate;

                    AnalyticsClient.TrackSelected(ContentSelection.SelectedSongs, SelectionTime, !(alreadyIn == -1));
                }
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Removes the dragged track from both collections first, then looks up the target's index,
        /// so the dragged track lands just before the target. Example: [A, B, C] with C dropped on
        /// A removes C, finds A at 0 and gives [C, A, B]. The reinserted selection takes
        /// LastDifficulty. Dropping a track on itself does nothing.
        /// </summary>
        private void ResorderSongAbove(Content moveTo)
        {
            if (moveTo != contentBeingDragged)
            {
                ContentSelection.Remove(contentBeingDragged);
                ListViewSelectedSongs.Remove(contentBeingDragged);
                int position = ContentSelection.GetIndex(moveTo);

                ContentSelection.InsertAt(new SongSelection {Track = contentBeingDragged, Difficulty = UserService.Preferences.LastDifficulty}, position);
                ListViewSelectedSongs.Insert(position, contentBeingDragged);
                foreach (var song in ListViewSelectedSongs)
                {
                    song.UpdateNumInPlaylist();
                }
            }
        }
        
        /// <summary>
        /// Like the handler above, but inserts one place after the target. Example: [A, B, C] with
        /// A dropped on B removes A to give [B, C], finds B at 0, inserts at 1 and gives [B, A, C].
        /// </summary>
        private void ResorderSongBelow(Content moveTo)
        {
            if (moveTo != contentBeingDragged)
            {
                ContentSelection.Remove(contentBeingDragged);
                ListViewSelectedSongs.Remove(contentBeingDragged);
                int position = ContentSelection.GetIndex(moveTo) + 1;

                ContentSelection.InsertAt(new SongSelection
                    {Track = contentBeingDragged, Difficulty = UserService.Preferences.LastDifficulty}, position);
                ListViewSelectedSongs.Insert(position, contentBeingDragged);
                foreach (var song in ListViewSelectedSongs)
                {
                    song.UpdateNumInPlaylist();
                }
            }
        }
    }
}
