/*
 * Runs a punch-track workout: it plays the selected song on the shared audio player, exposes
 * clock, progress and volume values to the view, and keeps the head unit in step with the music.
 * The constructor builds the commands and the interval-driven properties, OnNavigatedTo adds the
 * event hooks, and OnAppearing starts playback directly or through the countdown. Pausing stops
 * the audio, idles the unit and re-uploads only the notes not yet played, with their times rebased
 * to the pause point recorded in AudioOffset. Resuming starts the game against that same offset.
 * The end of a session runs once: it reports analytics, estimates calories, saves the workout,
 * updates any round or match, stores the result in the static PlaybackService fields and navigates
 * to EndScreen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using System.Reactive.Linq;
using System.Reactive;
using Galnovik;
using Plugin.SimpleAudioPlayer;
using System.Reactive.Subjects;
using velreza.Analytics;
using velreza.Infrastructure;
using Galnovik.Services.HeadUnit.Data;
using Galnovik.Services.Content;
using Galnovik.Services.User;
using Galnovik.Services.HeadUnit;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Threading.Tasks;
using Galnovik.Services.Gameplay;
using System.Windows.Input;
using Galnovik.XamarinForms;
using Galnovik.XamarinForms.Themes;

namespace velreza.ViewModels
{
    public class Playback_PunchTracksViewModel : Playback_Base
    {
        /// <summary>
        /// Working note list that PauseLogic edits in place, dropping played notes and shifting
        /// times, so every access is wrapped in loadingTrackLock. StartPlayback fills it from notes
        /// fetched with deepCopy set.
        /// </summary>
        private List<Note> LoadingTrack;
        private IDisposable appSleepSubscription;

        string songName = "";
        string artist = "";
        string albumArtSource = "";
        int height = 10;
        string songLength = "";

        #region Properties
        public string SongName
        {
            get => songName;
            set => this.RaiseAndSetIfChanged(ref songName, value);
        }
        public string Artist
        {
            get => artist;
            set => this.RaiseAndSetIfChanged(ref artist, value);
        }
        public string AlbumArtSource
        {
            get => albumArtSource;
            set => this.RaiseAndSetIfChanged(ref albumArtSource, value);
        }
        public override string Title => "WORKOUT";
        /// <summary>
        /// Falls back to the PunchTracks label when no song is selected.
        /// </summary>
        public override string Subtitle => ContentTypes.ToString(ContentSelection.CurrentSong?.Track.WorkoutType ?? ContentTypes.WorkoutTypes.PunchTracks, false);
        public int Height
        {
            get => height;
            set => this.RaiseAndSetIfChanged(ref height, value);
        }

        private ICommand startCountdownCommand;
        public ICommand StartCountdownCommand
        {
            get => startCountdownCommand;
            set => this.RaiseAndSetIfChanged(ref this.startCountdownCommand, value);
        }

        public string SongLength
        {
            get => songLength;
            set => this.RaiseAndSetIfChanged(ref this.songLength, value);
        }

        /// <summary>
        /// Reads the static PlaybackService flag, so setting that flag raises nothing by itself;
        /// TogglePause raises the change for this property explicitly.
        /// </summary>
        public bool IsPaused { get => PlaybackService.paused; }

        private float volumeSlider;
        public float VolumeSlider
        {
            get => volumeSlider;
            set => this.RaiseAndSetIfChanged(ref volumeSlider, value);
        }

        private readonly ObservableAsPropertyHelper<double> songProgress;
        public double SongProgress => songProgress.Value;

        public string ProgressBackground
        {
            get => Device.RuntimePlatform == "iOS" ? DarkTheme.GetColorByName("NeutralsGray4") : "Transparent";
        }

        private readonly ObservableAsPropertyHelper<string> timeElapsed;
        public string TimeElapsed => timeElapsed?.Value;

        private readonly ObservableAsPropertyHelper<string> timeRemaining;
        public string TimeRemaining => timeRemaining?.Value;

        private readonly ObservableAsPropertyHelper<bool> hasExitWorkoutButton;
        /// <summary>
        /// Mirrors OverlayUp, which TogglePause sets to the paused state, so the exit button shows
        /// only while the pause overlay is up.
        /// </summary>
        public override bool HasExitWorkoutButton => hasExitWorkoutButton.Value;

        /// <summary>
        /// Set by the first OnSongEnded call so that later calls return at once; the natural end,
        /// Exit and a device disconnect can all reach it.
        /// </summary>
        private bool songEnded = false;
        /// <summary>
        /// True while PauseLogic is uploading, so a second pause arriving mid-upload returns
        /// instead of uploading again.
        /// </summary>
        private bool pauseLoading = false;
        object songEndedLock = new object();
        object loadingTrackLock = new object();
        object pauseLogicLock = new object();
        #endregion

        #region Commands
        public ReactiveCommand<Unit, Unit> PauseButtonCommand { get; }
        public ReactiveCommand<Unit, Unit> CountdownDoneCommand { get; set; }
        public ReactiveCommand<int, Unit> ChangeDifficultyCommand { get; set; }
        public ReactiveCommand<Unit, Unit> OverlayCommand { get; set; }
        public ReactiveCommand<Unit, Unit> VolumeSliderDraggedCommand { get; private set; }

        /// <summary>
        /// Any access other than None or Local counts as online. When offline it pauses a running
        /// song before calling InternetLost and returns false. The songProgress stream calls this
        /// on every tick, so losing the connection pauses playback as a side effect.
        /// </summary>
        private bool CheckInternet()
        {
            if (Connectivity.NetworkAccess != NetworkAccess.None && Connectivity.NetworkAccess != NetworkAccess.Local)
            {
                return true;
            }
            if (!IsPaused) TogglePause();
            InternetLost();
            return false;
        }
        private int PlaytimeSeconds
        {
            // Takes the larger of the offset in whole seconds and the player position. For
            // example, an AudioOffset of 185000 gives 185 and a position of 120.4 gives 120, so
            // the result is 185. After a natural end, OnSongEnded sets the offset to the full
            // duration, so this reports the whole song.
            get => Math.Max((int)(AudioOffset / 1000), (int)CrossSimpleAudioPlayer.Current.CurrentPosition);
        }

        /// <summary>
        /// Builds a new object on every read from the scoring values kept by the base class;
        /// difficulty is 0 when no song is selected.
        /// </summary>
        private SessionResult SessionResult => new SessionResult
        {
            PunchCount = PunchCount,
            CurrentStreak = CurrentStreak,
            BestStreak = BestStreak,
            Score = FinalScore,
            AverageForceRating = AverageForceRating,
            SongNoteCount = SongNoteCount,
            PlaytimeSeconds = PlaytimeSeconds,
            Difficulty = ContentSelection.CurrentSong?.Difficulty ?? 0
        };
        #endregion

        public Playback_PunchTracksViewModel(INavigationService navigationService, IUserService userService, IBluetoothService headUnitService, IContentService contentService, IVolumeService volumeService)
            : base(navigationService, userService, headUnitService, contentService, volumeService)
        {
            ExitCommand = ReactiveCommand.Create(Exit);
            PauseButtonCommand = ReactiveCommand.CreateFromTask(TogglePause);
            CountdownDoneCommand = ReactiveCommand.CreateFromTask(StartPlayback);
            VolumeSliderDraggedCommand = ReactiveCommand.Create(VolumeSliderDragged);

            // Clears the shared flag so a new session starts unpaused even if the previous screen
            // left it set.
            PlaybackService.paused = false;
            hasExitWorkoutButton = this.WhenAnyValue(x => x.OverlayUp).ToProperty(this, nameof(HasExitWorkoutButton));
            // Formats the current player position as a clock string on each tick of interval.
            timeElapsed = interval
                .Where(x => CrossSimpleAudioPlayer.Current?.Duration != null && CrossSimpleAudioPlayer.Current?.CurrentPosition != null)
                .Select(_ => TimeDisplay.SecondsToClockString(CrossSimpleAudioPlayer.Current.CurrentPosition))
                .ToProperty(this, nameof(TimeElapsed));
            // Shows duration minus position on each tick; for example, 200 s minus 45 s shows the
            // clock string for 155 s.
            timeRemaining = interval
                .Where(x => CrossSimpleAudioPlayer.Current?.Duration != null && CrossSimpleAudioPlayer.Current?.CurrentPosition != null)
                .Select(_ => TimeDisplay.SecondsToClockString(CrossSimpleAudioPlayer.Current.Duration - CrossSimpleAudioPlayer.Current.CurrentPosition))
                .ToProperty(this, nameof(TimeRemaining));
            // Updates only while unpaused and online; the CheckInternet filter can itself pause
            // the game. The value is the position divided by the duration through Div.
            songProgress = interval
                .Where(x => !IsPaused)
                .Where(x => CheckInternet())
                .Select(_ => CrossSimpleAudioPlayer.Current.CurrentPosition.Div(CrossSimpleAudioPlayer.Current.Duration))
                .ToProperty(this, nameof(SongProgress));

            // All three values stay null when no song is selected.
            SongName = ContentSelection.CurrentSong?.Track.Name;
            Artist = ContentSelection.CurrentSong?.Track.Artist;
            AlbumArtSource = ContentSelection.CurrentSong?.Track.ImageURL;
        }
        // functions that get executed when navigated to
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            try
            {
                // Public static flag that other code can read to tell whether this screen is
                // active; it is cleared again in OnNavigatedFrom.
                OnThisScreen = true;
                base.OnNavigatedTo(parameters);

                volumeService.ButtonClicked += VolumeButton;
                // The notes are loaded here only to count hits. SongNoteCount later divides punch
                // totals for analytics and the saved percentage, and it falls back to 0 when no
                // notes come back.
                var notes = await ContentSelection.CurrentSong?.Track.GetNotes(userService.Preferences.SouthpawMode, ContentSelection.CurrentSong?.Difficulty ?? 0);
                SongNoteCount = notes?.HitCount() ?? 0;

                // updating the time with the song length on page open

                TimeSpan t = TimeSpan.FromSeconds(CrossSimpleAudioPlayer.Current.Duration);
                // Gives minutes and seconds of the duration; for example, 245 s shows 04:05.
                SongLength = string.Format("{0:D2}:{1:D2}", t.Minutes, t.Seconds);
                // The system volume is scaled by 100 for the slider, so 0.35 shows as 35;
                // VolumeSliderDragged divides by 100 again.
                VolumeSlider = volumeService.SystemVolume * 100;

                // creating a subscription to headUnitService for a delegate function to be called when the device disconnects, the device disconected function can be found further down

                if (headUnitService?.HeadUnitTransport != null) headUnitService.HeadUnitTransport.OnDisconnectEvent += OnDisconnect;

                // creating a subscription to the App.Asleep variable from app delegate, this is a boolean that takes a true or false anytime the app goes to background
                // it pauses the game if it wasn't already

                appSleepSubscription = App.Asleep.Where(x => x).Subscribe(async _ =>
                {
                    if (!IsPaused) await TogglePause();
                });
                // Any Interupt raised through the base class pauses a running song by way of
                // PausePlayback.
                Interupt += PausePlayback;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }
        /// <summary>
        /// Only pauses and never resumes, so repeated interrupts leave the game paused.
        /// </summary>
        private async void PausePlayback(object sender, EventArgs args)
        {
            if (!PlaybackService.paused) await TogglePause();
        }
        public static bool OnThisScreen = false;
        /// <summary>
        /// Undoes every hook added in OnNavigatedTo and StartPlayback, including PlaybackEnded, so
        /// a later session does not run this instance's end logic. Disposing the three property
        /// helpers stops their interval subscriptions.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            OnThisScreen = false;

            // dispose all subscriptions

            base.OnNavigatedFrom(parameters);
            CrossSimpleAudioPlayer.Current.PlaybackEnded -= OnSongEnded;
            volumeService.ButtonClicked -= VolumeButton;
            notesSubscription?.Dispose();
            appSleepSubscription?.Dispose();
            songProgress?.Dispose();
            timeElapsed?.Dispose();
            timeRemaining?.Dispose();
            if (headUnitService?.HeadUnitTransport != null) headUnitService.HeadUnitTransport.OnDisconnectEvent -= OnDisconnect;
            Interupt -= PausePlayback;
        }

        /// <summary>
        /// used to fake the ending of the song so there is no missed grab in progression/user stats
        /// </summary>
        public override void OnDeviceDisconnect()
        {
            // The null sender keeps OnSongEnded from replacing AudioOffset with the full duration,
            // so playtime stays at the real position. The call comes before the base handler.
            OnSongEnded(null, null);
            base.OnDeviceDisconnect();
        }

        // functions that get executed after OnNavigatedTo completes
        public override async void OnAppearing()
        {
            // With CountIn enabled, StartPlayback runs later through CountdownDoneCommand; if the
            // view has not set StartCountdownCommand, nothing is started here.
            if (userService.Preferences.CountIn)
            {
                // executes the countdown command to start the countdown animation
                StartCountdownCommand?.Execute(null);
            }
            else
            {
                await StartPlayback();
            }
            base.OnAppearing();
        }

        /// <summary>
        /// Starts the audio, hooks the end event, loads the playable notes and then waits in 50 ms
        /// steps until the player reports that it is playing. Only then does it start the game, so
        /// the position callback reads a running clock.
        /// </summary>
        private async Task StartPlayback()
        {
            PlaybackService.gameType = Galnovik.Services.Content.ContentTypes.WorkoutTypes.PunchTracks;
            CrossSimpleAudioPlayer.Current.Play();
            CrossSimpleAudioPlayer.Current.PlaybackEnded += OnSongEnded;

            var notes = await ContentSelection.CurrentSong?.Track.GetNotes(userService.Preferences.SouthpawMode, ContentSelection.CurrentSong?.Difficulty ?? 0, deepCopy: true);
            LoadingTrack = new List<Note>(notes);
            while (!CrossSimpleAudioPlayer.Current.IsPlaying)
            {
                await Task.Delay(50);
            }
            // The callback returns the song position in ms minus the device delay; for example,
            // 12.5 s with an 80 ms delay gives 12420.
            await StartGame(() => (uint)(CrossSimpleAudioPlayer.Current.CurrentPosition * 1000 - userService.Preferences.DeviceDelay));
            AnalyticsClient.ContentStarted("PunchTracks", ContentSelection.CurrentSong);
        }

        // what to execute when the song ends, the sender is null if it ends by tapping the skip song button, then we go from end of stream to the current position
        private async void OnSongEnded(object sender, EventArgs e)
        {
            try
            {
                // Only the first caller gets past this check; later callers return before saving
                // or navigating.
                lock (songEndedLock)
                {
                    if (songEnded) return;
                    songEnded = true;
                }
                // A non-null sender is the player's own end event, so the offset becomes the whole
                // duration; for example, 210.6 s is cast to 210 and then 210000 ms.
                if (sender != null) AudioOffset = (uint)CrossSimpleAudioPlayer.Current.Duration * 1000;
                await headUnitService.HeadUnitTransport.Idle();
                CrossSimpleAudioPlayer.Current.Pause();

                // do the following seperately so that an exception here does not prevent saving workout

                float percentPunchComplete = 0;
                float percentTimeComplete = 0;

                // With a zero SongNoteCount, float division gives infinity or NaN instead of
                // throwing. A missing current song throws here and leaves both values at 0.
                try
                {
                    percentPunchComplete = (float)TotalPunchesThrown / SongNoteCount;
                    percentTimeComplete = (float)PlaytimeSeconds / ContentSelection.CurrentSong.Track.LengthSeconds;
                }
                catch { }

                AnalyticsClient.ContentCompleted("PunchTracks",
                    ContentSelection.CurrentSong,
                    playtimeSeconds: PlaytimeSeconds,
                    totalPunchesThrown: TotalPunchesThrown,
                    percentPunchComplete: percentPunchComplete,
                    percentTimeComplete: percentTimeComplete,
                    finalScore: FinalScore,
                    bestStreak: BestStreak,
                    punchCount: SongNoteCount,
                    averageForceRating: AverageForceRating);

                // Calories are computed only when the profile has a weight: weight × seconds /
                // 3600 × a coefficient of 4.2, 5.3 for difficulty 1 or 6.2 for difficulty 2. For
                // example, 70 kg, 1800 s and difficulty 1 give 35 × 5.3 = 185.5, which rounds to
                // 186.
                var weightKg = (await userService.WorkoutHistory.GetProfile()).userInfo.weightKg;
                int? calsBurned = null;
                if (weightKg != null)
                {
                    var coefficient = 4.2f;
                    switch (ContentSelection.CurrentSong?.Difficulty ?? 0)
                    {
                        case 1: coefficient = 5.3f; break;
                        case 2: coefficient = 6.2f; break;
                    }
                    var calsRawBurnPerSecond = (weightKg * PlaytimeSeconds / 3600) * coefficient;
                    // The raw value is cast to decimal, so Math.Round uses round-half-to-even.
                    calsBurned = (int)Math.Round((decimal)calsRawBurnPerSecond.Value);
                }

                // uploads the workout, with data points for the workout history
                var uploadReq = new AddQuickplayWorkoutRequest
                {
                    completedAt = DateTime.UtcNow.ToString("o"),
                    playTimeSeconds = PlaytimeSeconds,
                    punchesThrown = TotalPunchesThrown,
                    percent = (int)(percentPunchComplete * 100),
                    score = FinalScore,
                    maxCombo = BestStreak,
                    punchesHit = PunchCount,
                    deviceId = headUnitService.HeadUnitTransport.LastConnectedSerialNumber.GetValueOrDefault().ToString(),
                    forceRating = AverageForceRating,
                    difficulty = ContentSelection.CurrentSong?.Difficulty ?? 0,
                    punchData = PunchData,
                    deviceType = Galnovik.Api.Models.Workouts.DeviceType.HS3200.ToString(),
                    caloriesBurned = calsBurned,
                };

                var uploadResponse = await userService.WorkoutHistory
                    .SaveQuickplayWorkout(ContentSelection.CurrentSong?.Track?.Id, uploadReq);



                // add the workoutId to round progress if current round is not null
                if (PlaybackService.currentRound != null && uploadResponse != null)
                {
                    await PlaybackService.currentRound.AddProgress(uploadResponse.workoutId, userService.WorkoutHistory);
                    if (PlaybackService.currentRound.JustCompleted)
                    {
                        AnalyticsClient.FinishRound(PlaybackService.currentRound, userService.Preferences.LastDifficulty);
                    }
                }

                // Replaces the shared result with a new snapshot and then adds the upload data;
                // ResultId is -1 when nothing was saved.
                PlaybackService.currentResult = SessionResult;
                PlaybackService.currentResult.PersonalBest = uploadResponse?.isPersonalBest ?? false;
                PlaybackService.currentResult.ResultId = uploadResponse?.workoutId ?? -1;
                PlaybackService.currentResult.SocialImages = uploadResponse?.socialImages;

                // update the current match with the game result
                if (PlaybackService.currentMatch != null)
                {
                    // Marks the match completed and links the workout id, or -1 without a saved
                    // workout; the returned match replaces the stored one.
                    PlaybackService.currentMatch = await userService.WorkoutHistory.UpdateMatch(new UpdateMatchRequest
                    {
                        id = PlaybackService.currentMatch.id,
                        status = "COMPLETED",
                        workoutId = uploadResponse?.workoutId ?? -1,
                    });
                }

                // if user played for more than half of the song, they completed it
                if (PlaytimeSeconds > ContentSelection.CurrentSong.Track.LengthSeconds / 2f)
                {
                    PlaybackService.completedContentThisSession = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }

            // This call sits outside the try, so EndScreen still opens when saving or reporting
            // throws. The early return for duplicate calls skips it, so the screen is not pushed
            // twice.
            await NavigateAsync("EndScreen", timeout: 5000);
        }

        private void OnDisconnect(object sender, EventArgs args)
        {
            OnDeviceDisconnect();
        }

        /// <summary>
        /// Pauses first, which idles the unit and re-uploads the remaining notes. It then clears
        /// the flag and records the actual position as AudioOffset. OnSongEnded gets a null sender
        /// so that offset is kept and playtime reflects how far the user got.
        /// </summary>
        private async void Exit()
        {
            if (!PlaybackService.paused)
            {
                await TogglePause();
            }
            PlaybackService.paused = false;
            AudioOffset = (uint)(CrossSimpleAudioPlayer.Current.CurrentPosition * 1000);
            OnSongEnded(null, null);
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
            Log.Error(error, error.Message);
        }

        /// <summary>
        /// Analytics are sent before the toggle, and the last argument is true when this call is
        /// about to pause. A paused game stays paused while offline, because CheckInternet fails
        /// before the flag flips.
        /// </summary>
        private async Task TogglePause()
        {
            AnalyticsClient.ContentPaused("PunchTracks",
                ContentSelection.CurrentSong,
                PlaytimeSeconds,
                TotalPunchesThrown,
                (float)PlaytimeSeconds / SongNoteCount,
                !PlaybackService.paused);

            // if the game is paused and there is no internet connection, dont try to toggle
            // that means it will not be unpausable if there is no internet connection
            if (IsPaused && !CheckInternet()) return;

            // The overlay follows the new state, and IsPaused is raised by hand because it reads
            // the static flag.
            PlaybackService.paused = !PlaybackService.paused;
            OverlayUp = PlaybackService.paused;
            this.RaisePropertyChanged(nameof(IsPaused));
            if (PlaybackService.paused)
            {
                // Pausing stops the audio, drops the notes subscription and idles the unit. A
                // non-OK idle response is handled as a disconnect, which ends the session.
                // PauseLogic then prepares the remaining notes for resume.
                CrossSimpleAudioPlayer.Current.Pause();
                if (notesSubscription != null)
                {
                    notesSubscription.Dispose();
                }
                var state = (await headUnitService.HeadUnitTransport.Idle());
                if (state.State != DeviceResponse.States.OK)
                {
                    OnDeviceDisconnect();
                }
                await PauseLogic();
            }
            else
            {
                // Note times were rebased to AudioOffset, so the clock subtracts it. For example,
                // after a pause at 60 s, a position of 60.2 s with an 80 ms delay gives 60200 −
                // 60000 − 80 = 120. The game is started before the audio plays again.
                await StartGame(() => (uint)(CrossSimpleAudioPlayer.Current.CurrentPosition * 1000 - AudioOffset - userService.Preferences.DeviceDelay));
                CrossSimpleAudioPlayer.Current.Play();
            }
        }

        /// <summary>
        /// Guarded by pauseLoading so that only one rebase and upload runs at a time; the finally
        /// block clears the flag even when the upload throws.
        /// </summary>
        private async Task PauseLogic()
        {
            lock (pauseLogicLock)
            {
                if (pauseLoading) return;
                pauseLoading = true;
            }
            try
            {
                uint currentPosInMs = (uint)(CrossSimpleAudioPlayer.Current.CurrentPosition * 1000);
                lock (loadingTrackLock)
                {
                    // Notes before the pause point, measured relative to the previous offset, are
                    // dropped; i-- revisits the slot a removal shifted. The kept notes are
                    // re-indexed from 0 and shifted to start at the pause. For example, with
                    // offset 0 and a pause at 30000, a note at 29500 is removed and one at 31200
                    // becomes index 0 at 1200.
                    for (int i = 0; i < LoadingTrack?.Count; i++)
                    {
                        uint? timeMS = LoadingTrack[i]?.TimeMS;
                        if (timeMS < currentPosInMs - AudioOffset)
                        {
                            LoadingTrack.RemoveAt(i--);
                        }
                        else
                        {
                            LoadingTrack[i].Index = (ushort)i;
                            LoadingTrack[i].TimeMS -= currentPosInMs - AudioOffset;
                        }
                    }
                }
                // The pause position becomes the new zero that the resume clock and the next
                // rebase measure from.
                AudioOffset = currentPosInMs;
                // Load the current track, progress indicator not displayed
                var response = await headUnitService.HeadUnitTransport.UploadTrack(LoadingTrack, new Progress<Galnovik.Services.HeadUnit.Data.LoadProgress>(), new System.Threading.CancellationToken(), ContentSelection.CurrentSong?.Difficulty ?? 0);
                if (response.State != DeviceResponse.States.OK)
                {
                    OnDeviceDisconnect();
                }
            }
            finally
            {
                lock (pauseLogicLock)
                {
                    pauseLoading = false;
                }
            }
        }
        /// <summary>
        /// On iOS the new level comes in the event args, read through a cast via object; other
        /// platforms read the system volume again. Both are scaled by 100.
        /// </summary>
        void VolumeButton(object sender, EventArgs args)
        {
            if (Device.RuntimePlatform == "iOS")
            {
                VolumeSlider = ((VolumeChangedArgs)(object)args).newValue * 100;
            }
            else
            {
                VolumeSlider = volumeService.SystemVolume * 100;
            }
        }

        /// <summary>
        /// Writes the slider value back as a fraction; for example, 35 becomes 0.35.
        /// </summary>
        private void VolumeSliderDragged()
        {
            volumeService.SystemVolume = volumeSlider / 100;
        }
    }
}
