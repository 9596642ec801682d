/*
 * Drives the video workout screen: it plays the selected track's video and, when a punch-tracking
 * head unit is needed and connected, keeps that device's note timeline in step with the video
 * position. Reactive streams sample the player position for the slider and clock labels. Pausing,
 * seeking, app sleep, lost internet and device disconnects all go through TogglePause, which
 * re-uploads the remaining notes on resume. When the video finishes or the user exits, OnSongEnded
 * runs once: it computes calories, uploads a workout record that matches the workout type, updates
 * round and match progress, and navigates to the end screen or home.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using velreza.Analytics;
using velreza.Controls.VideoPlayer;
using velreza.Infrastructure;
using Galnovik;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services;
using Galnovik.Services.Content;
using Galnovik.Services.Gameplay;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.HeadUnit.Data;
using Galnovik.Services.User;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using Xamarin.Essentials;
using Xamarin.Forms;
using static Galnovik.Services.Content.ContentTypes;

// ReSharper disable InconsistentNaming

namespace velreza.ViewModels
{
    public class Playback_VideoViewModel : Playback_Base
    {
        /// <summary>
        /// Static flag set while this screen is between OnNavigatedTo and OnNavigatedFrom, so other
        /// code can check whether the workout screen is showing.
        /// </summary>
        public static bool OnThisScreen = false;
        private IDisposable appSleepSubscription;
        /// <summary>
        /// Note list rebuilt for each upload to the head unit; PauseLogic trims and rebases it
        /// under loadingTrackLock.
        /// </summary>
        private List<Note> LoadingTrack;
        private string songLength = "";
        private string songName = "";
        /// <summary>
        /// Sentinel -1 means PlaytimeSeconds reads the live player position; any other value
        /// replaces it.
        /// </summary>
        private int playtimeOverride = -1;

        /// <summary>
        /// Guards songEnded so the end-of-session work in OnSongEnded runs only once, even if the
        /// finished event and Exit both call it.
        /// </summary>
        private object songEndedLock = new object();

        private ICommand startCountdownCommand;

        private const int fps = 30;
        /// <summary>
        /// Integer division gives 1000 / 30 = 33 ms, so the frame clock ticks about 30 times a
        /// second.
        /// </summary>
        private static readonly TimeSpan frameTime = TimeSpan.FromMilliseconds(1000 / fps);
        protected readonly ObservableAsPropertyHelper<string> timeElapsed;
        protected readonly ObservableAsPropertyHelper<string> timeRemaining;
        private float volumeSlider;
        private int prevPunchCount;
        private int prevCurrentStreak;
        private int prevBestStreak;
        private float prevAverageForceRating;
        private int prevTotalPunchesThrown;
        /// <summary>
        /// Playtime carried over from a previous session's score; a positive value makes
        /// StartPlayback seek there before play continues.
        /// </summary>
        private int prevPlaytimeSeconds;
        private IPlatformVideoPlayer videoPlayer;
        /// <summary>
        /// Multiplied by 200 ms in GetGameplayMS: Android starts at 1 (200 ms subtracted), becomes
        /// 2 after a slider seek (400 ms), and other platforms stay at 0.
        /// </summary>
        private int seekFactor = Device.RuntimePlatform == "Android" ? 1 : 0;
        private bool songEnded;
        private object loadingTrackLock = new object();
        /// <summary>
        /// Guards pauseLoading so only one PauseLogic upload runs at a time.
        /// </summary>
        private object pauseLogicLock = new object();

        private readonly ObservableAsPropertyHelper<double> sliderValue;
        /// <summary>
        /// Slider position set by the view while the user drags; SliderValue returns it instead of
        /// the live value whenever playback is paused.
        /// </summary>
        private double _sliderValue;
        private bool pauseLoading;
        private readonly IObservable<long> frameClock;

        public Playback_VideoViewModel(INavigationService navigationService, IUserService userService,
            IBluetoothService headUnitService, IContentService contentService, IVolumeService volumeService) :
            base(navigationService, userService, headUnitService, contentService, volumeService)
        {
            // Exit pauses, records the current position and finishes the session as if the video
            // had ended.
            this.ExitCommand = ReactiveCommand.CreateFromTask(this.Exit);
            // The toggle runs on the calling thread, so any property changes it raises happen on
            // the UI thread.
            this.PauseButtonCommand = ReactiveCommand.CreateFromTask(TogglePause);
            this.CountdownDoneCommand = ReactiveCommand.Create(StartPlayback);
            this.SliderDragStartedCommand = ReactiveCommand.CreateFromTask(SliderDragStarted);
            this.SliderDragCompletedCommand = ReactiveCommand.Create(SliderDragCompleted);
            this.VolumeSliderDraggedCommand = ReactiveCommand.Create(VolumeSliderDragged);

            // Shared tick source on the task pool; its ticks only trigger a fresh read of the
            // player position.
            frameClock = Observable
                .Interval(frameTime, RxApp.TaskpoolScheduler);
                
            // Percent of the video played, e.g. position 30000 ms of 120000 ms gives 25. Ticks
            // before SetupVideoPlayer supplies a player are dropped.
            sliderValue = frameClock
                .Where(x => videoPlayer != null)
                .Select(x => (videoPlayer.Position.TotalMilliseconds.Div(videoPlayer.Duration.TotalMilliseconds) * 100.0d))
                .ToProperty(this, nameof(SliderValue), scheduler: null);
                
            // Elapsed clock text, recomputed from the player position on each tick of the interval
            // stream.
            timeElapsed = interval
                .Where(_ => videoPlayer != null)
                .Select(_ => TimeDisplay.MillisecondsToClockString(videoPlayer.Position.TotalMilliseconds))
                .ToProperty(this, nameof(TimeElapsed));
                
            // Remaining clock text, duration minus position, e.g. 120000 − 30000 ms formats 90
            // seconds.
            timeRemaining = interval
                .Where(_ => videoPlayer != null)
                .Select(_ => TimeDisplay.MillisecondsToClockString(videoPlayer.Duration.TotalMilliseconds - videoPlayer.Position.TotalMilliseconds))
                .ToProperty(this, nameof(TimeRemaining));
            SongName = ContentSelection.CurrentSong?.Track.Name;
            // With no current song the length shows as the clock string for 0 seconds.
            SongLength = TimeDisplay.SecondsToClockString(ContentSelection.CurrentSong?.Track.LengthSeconds ?? 0);
        }

        /// <summary>
        /// Returns false when there is no network or only local access; before reporting the loss
        /// it pauses playback if it is running. TogglePause checks the internet only when resuming,
        /// so this pause cannot call back into CheckInternet.
        /// </summary>
        private bool CheckInternet()
        {
            if (Connectivity.NetworkAccess == NetworkAccess.None || Connectivity.NetworkAccess == NetworkAccess.Local)
            {
                if (!IsPaused)
                    this.TogglePause();
                base.InternetLost();
                return false;
            }
            return true;
        }

        public override string Title => "WORKOUT";
        /// <summary>
        /// Falls back to the Trainer type label when no song is selected.
        /// </summary>
        public override string Subtitle => ContentTypes.ToString(ContentSelection.CurrentSong?.Track.WorkoutType ?? ContentTypes.WorkoutTypes.Trainer);

        public ICommand StartCountdownCommand
        {
            get => startCountdownCommand;
            set => this.RaiseAndSetIfChanged(ref startCountdownCommand, value);
        }

        public string TimeElapsed => timeElapsed?.Value;
        public string TimeRemaining => timeRemaining?.Value;

        public string SongLength
        {
            get => songLength;
            set => this.RaiseAndSetIfChanged(ref songLength, value);
        }
        public string SongName
        {
            get => songName;
            set => this.RaiseAndSetIfChanged(ref songName, value);
        }

        public bool IsPaused => PlaybackService.paused;
        public bool IsTrainerLedWorkout => PlaybackService.gameType == WorkoutTypes.Trainer || PlaybackService.gameType == WorkoutTypes.TrainerLedSparring;

        public string VideoSource => ContentSelection.CurrentSong?.Track.VideoURL;

        public float VolumeSlider
        {
            get => volumeSlider;
            set
            {
                this.RaiseAndSetIfChanged(ref volumeSlider, value);
            }
        }

        /// <summary>
        /// Whole seconds played, truncated, e.g. position 95.8 s gives 95, unless OnSongEnded has
        /// pinned it to the track length.
        /// </summary>
        private int PlaytimeSeconds
        {
            get
            {
                if (playtimeOverride != -1)
                    return playtimeOverride;
                return (int)videoPlayer.Position.TotalSeconds;
            }
        }

        /// <summary>
        /// Builds a new snapshot of the current counters on every read; difficulty is the track
        /// intensity, or 0 without a track.
        /// </summary>
        public SessionResult SessionResult => new SessionResult()
        {
            PunchCount = this.PunchCount,
            CurrentStreak = this.CurrentStreak,
            BestStreak = this.BestStreak,
            Score = this.FinalScore,
            AverageForceRating = this.AverageForceRating,
            SongNoteCount = this.SongNoteCount,
            PlaytimeSeconds = this.PlaytimeSeconds,
            LatestSeekTime = this.latestSeekTime,
            TotalPunchesThrown = this.TotalPunchesThrown,
            Difficulty = ContentSelection.CurrentSong?.Track?.Intensity ?? 0
        };

        public ReactiveCommand<Unit, Unit> StartGameplayCommand { get; set; }
        public ReactiveCommand<Unit, Unit> PauseButtonCommand { get; }
        public ReactiveCommand<Unit, Unit> CountdownDoneCommand { get; set; }
        public ReactiveCommand<Unit, Unit> SliderDragStartedCommand { get; set; }
        public ReactiveCommand<Unit, Unit> SliderDragCompletedCommand { get; set; }
        public ReactiveCommand<Unit, Unit> VolumeSliderDraggedCommand { get; private set; }

        /// <summary>
        /// Wires up volume, app-sleep, disconnect and interrupt handlers, and counts the hittable
        /// notes used later for the hit percentage. OnNavigatedFrom removes the same handlers. Any
        /// exception is logged and stops the remaining setup.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            try
            {
                OnThisScreen = true;
                base.OnNavigatedTo(parameters);
                volumeService.ButtonClicked += VolumeButton;
                // System volume is 0–1 and the slider 0–100, so 0.35 shows as 35.
                VolumeSlider = volumeService.SystemVolume * 100f;
                var noteList = await ContentSelection.CurrentSong?.Track?.GetNotes(userService.Preferences.SouthpawMode);
                SongNoteCount = noteList?.HitCount() ?? 0;
                appSleepSubscription = App.Asleep.Subscribe(OnSleep);

                // The disconnect handler is attached only for workouts that need the device, and
                // OnNavigatedFrom detaches it under the same condition.
                if (headUnitService?.HeadUnitTransport != null && PlaybackService.deviceRequired)
                    headUnitService.HeadUnitTransport.OnDisconnectEvent += OnDisconnect;

                SetScoreDefaults(parameters);
                // An interrupt pauses playback if it is running.
                Interupt += PausePlayback;
            }
            catch (Exception x)
            {
                Log.Error(x, x.Message);
            }
        }

        /// <summary>
        /// Tears down what OnNavigatedTo and StartPlayback set up: stops the player, removes the
        /// finished handler, and disposes the note subscription and the position-driven properties
        /// so they stop sampling a player that is no longer shown.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            OnThisScreen = false;
            
            base.OnNavigatedFrom(parameters);
            volumeService.ButtonClicked -= VolumeButton;
            videoPlayer.Stop();
            videoPlayer.RemoveFinishedEvent(OnSongEnded);

            notesSubscription?.Dispose();
            sliderValue?.Dispose();
            timeElapsed?.Dispose();
            timeRemaining?.Dispose();
            appSleepSubscription?.Dispose();

            if (headUnitService?.HeadUnitTransport != null && PlaybackService.deviceRequired)
                headUnitService.HeadUnitTransport.OnDisconnectEvent -= OnDisconnect;

            // On iOS the shared simple audio player is loaded with an embedded blank clip when
            // leaving the screen.
            if (Device.RuntimePlatform == "iOS")
            {
                var stream = typeof(App).GetTypeInfo().Assembly.GetManifestResourceStream("velreza.Audio.Blank.wav");
                Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.Current.Load(stream);
            }
            
            Interupt -= PausePlayback;
        }

        private async void PausePlayback(object sender, EventArgs args)
        {
            if (!PlaybackService.paused)
                await TogglePause();
        }

        /// <summary>
        /// Restores counters from a SessionResult passed under the "score" key, e.g. when playback
        /// is reopened partway through. The property-changed events fire even if the value was
        /// null, so bound labels read the values again.
        /// </summary>
        private void SetScoreDefaults(INavigationParameters parameters)
        {
            if (parameters.ContainsKey("score"))
            {
                var score = (SessionResult)parameters["score"];
                if (score != null)
                {
                    this.prevPunchCount = score.PunchCount;
                    this.prevCurrentStreak = score.CurrentStreak;
                    this.prevBestStreak = score.BestStreak;
                    this.prevAverageForceRating = score.AverageForceRating;
                    this.prevTotalPunchesThrown = score.TotalPunchesThrown;
                    this.latestSeekTime = score.LatestSeekTime;
                    this.prevPlaytimeSeconds = score.PlaytimeSeconds;
                }
                this.RaisePropertyChanged(nameof(PunchCount));
                this.RaisePropertyChanged(nameof(CurrentStreak));
                this.RaisePropertyChanged(nameof(BestStreak));
                this.RaisePropertyChanged(nameof(AverageForceRating));
            }
        }

        /// <summary>
        /// Finishes the session through Exit, which uploads the result and navigates, before the
        /// base disconnect handling runs.
        /// </summary>
        public override async void OnDeviceDisconnect()
        {    
            await this.Exit();
            base.OnDeviceDisconnect();        
        }

        /// <summary>
        /// When the app goes to sleep, playback is paused through the same path as starting a
        /// slider drag, which also logs a seek-start event.
        /// </summary>
        private async void OnSleep(bool aSleep)
        {
            if (aSleep)
                await this.SliderDragStarted();
        }

        /// <summary>
        /// Must be called by the view before playback starts; every position-driven value and
        /// command in this class reads this player.
        /// </summary>
        public void SetupVideoPlayer(IPlatformVideoPlayer player)
        {
            videoPlayer = player;
            player.Source = VideoSource;
        }

        /// <summary>
        /// Shows the count-in only if the user enabled it, the screen is not returning from a
        /// reconnect, and the track does not skip it; the countdown's done command then calls
        /// StartPlayback. Otherwise playback starts at once.
        /// </summary>
        public override void OnAppearing()
        {
            if (userService.Preferences.CountIn && !PlaybackService.reconnecting && ContentSelection.CurrentSong?.Track?.SkipCountdown != true)
                this.StartCountdownCommand?.Execute(null);
            else
                StartPlayback();

            // The reconnect flag is used once: clearing it here makes a later appearance count in
            // again.
            PlaybackService.reconnecting = false;

            base.OnAppearing();
        }

        /// <summary>
        /// With a connected device that the workout needs, it loads the full note list, waits until
        /// the video is actually running, then starts the game clocked by GetGameplayMS. Otherwise
        /// it only plays the video.
        /// </summary>
        private async void StartPlayback()
        {
            try
            {
                if (!this.CheckInternet()) return;

                if (PlaybackService.deviceRequired && headUnitService.HeadUnitTransport.Connected)
                {
                    var sourceTrack = await ContentSelection.CurrentSong?.Track.GetNotes(userService.Preferences.SouthpawMode, 0, default, true);
                    this.LoadingTrack = new List<Note>(sourceTrack);
                    await this.PlayVideo();
                    await this.StartGame(this.GetGameplayMS);
                }
                else
                    videoPlayer.Play();
                AnalyticsClient.ContentStarted(ContentTypes.ToString(ContentSelection.CurrentSong?.Track?.WorkoutType ?? ContentTypes.WorkoutTypes.FreePlay), ContentSelection.CurrentSong);

                // A pause followed by a resume runs the resume path of TogglePause: PauseLogic
                // re-uploads notes from the current position and the game restarts in step. It
                // runs after seeking to a carried-over time, and always on Android.
                if (prevPlaytimeSeconds > 0 || Device.RuntimePlatform == "Android")
                {
                    if (prevPlaytimeSeconds > 0)
                    {
                        // Seeking is held off until the player has finished buffering, checking
                        // every 100 ms.
                        while (videoPlayer.Buffering)
                        {
                            await Task.Delay(100);
                        }

                        videoPlayer.SeekTo(TimeSpan.FromSeconds(prevPlaytimeSeconds));
                    }
                    await TogglePause();
                    await TogglePause();
                }
                // The finished handler is attached last, so the end-of-session work is not hooked
                // up before playback has been started.
                videoPlayer.AddFinishedEvent(OnSongEnded);
            }
            catch (Exception x)
            {
                Log.Error(x, x.Message);
            }
        }

        /// <summary>
        /// Polls every 50 ms until buffering ends, starts playback, then waits until the position
        /// passes 1 ms. Callers can then read a live position, e.g. for GetGameplayMS.
        /// </summary>
        private async Task PlayVideo()
        {
            while (videoPlayer.Buffering)
            {
                await Task.Delay(50);
            }
            videoPlayer.Play();
            while (videoPlayer.Position.TotalMilliseconds < 1)
            {
                await Task.Delay(50);
            }
        }

        private async void OnSongEnded(object sender, EventArgs e)
        {
            lock (songEndedLock)
            {
                if (songEnded)
                    return;
                songEnded = true;
            }

            // A non-null sender means the player's finished event fired, so the playtime is pinned
            // to the full track length. Exit passes null and keeps the measured position.
            if (sender != null)
            {
                playtimeOverride = ContentSelection.CurrentSong?.Track?.LengthSeconds ?? -1;
                latestSeekTime = videoPlayer.Position.TotalMilliseconds;
            }

            await headUnitService.HeadUnitTransport.Idle();

            var completedAt = DateTime.UtcNow.ToString("o");
            var percentTimeComplete = 0f;
            // A missing current song makes this line throw; the empty catch then leaves the
            // completion fraction at 0.
            try
            {
                percentTimeComplete = (float)PlaytimeSeconds / (float)ContentSelection.CurrentSong.Track.LengthSeconds;
            }
            catch {}
            var introVideoComplete = false;
            // Intro videos are saved as such and lead back to Home; no workout record or end
            // screen follows them.
            if (ContentSelection.CurrentSong?.Track.WorkoutType == WorkoutTypes.IntroVideo)
            {
                var addRequest = new AddIntroVideoRequest()
                {
                    completedAt = completedAt,
                    playTimeSeconds = PlaytimeSeconds
                };

                AnalyticsClient.ContentCompleted(ContentTypes.ToString(ContentSelection.CurrentSong?.Track?.WorkoutType ?? ContentTypes.WorkoutTypes.FreePlay), ContentSelection.CurrentSong, PlaytimeSeconds, null, null, percentTimeComplete);
                await userService.WorkoutHistory.SaveIntroVideo(ContentSelection.CurrentSong?.Track.Id, addRequest);

                await NavigateAsync("Home");
                introVideoComplete = true;
            }
            if (!introVideoComplete)
            {
                SessionResult result = this.SessionResult;
                int? calculatedCalories = null;
                var userInfo = (await userService.WorkoutHistory.GetProfile()).userInfo;
                // Calories use MET × weight × hours: MET is 4.2 by default, 5.3 for intensity 1
                // and 6.2 for intensity 2. Example: 80 kg for 2700 s at intensity 2 gives 80 ×
                // 2700 / 3600 = 60, and 6.2 × 60 = 372. With no weight the value stays null.
                if (userInfo.weightKg != null)
                {
                    var metMultiplier = 4.2f;
                    var intensity = ContentSelection.CurrentSong?.Track.Intensity ?? 0;
                    switch (intensity)
                    {
                        case 1:
                            metMultiplier = 5.3f;
                            break;
                        case 2:
                            metMultiplier = 6.2f;
                            break;
                    }
                    var kgHr = ((float?)userInfo.weightKg * result.PlaytimeSeconds) / 3600;
                    float hrs = ((float?)kgHr) ?? 0f;
                    var calcMET = metMultiplier * hrs;
                    calculatedCalories = (int)Math.Round((decimal)(float)calcMET);
                }
                
                AddWorkoutResponse uploadResponse;
                // Build-and-restore workouts upload only timing, device and difficulty; they set
                // no personal best, social images or match update.
                if (PlaybackService.gameType == WorkoutTypes.BuildAndRestore)
                {
                    var addRequest = new AddBuildAndRestoreWorkoutRequest()
                    {
                        completedAt = completedAt,
                        playTimeSeconds = PlaytimeSeconds,
                        deviceId = headUnitService.HeadUnitTransport.LastConnectedSerialNumber.GetValueOrDefault().ToString(),
                        deviceType = DeviceType.Android.ToString(),
                        difficulty = ContentSelection.CurrentSong?.Track.Intensity ?? 0,
                    };

                    AnalyticsClient.ContentCompleted(ContentTypes.ToString(ContentSelection.CurrentSong?.Track?.WorkoutType ?? ContentTypes.WorkoutTypes.FreePlay), ContentSelection.CurrentSong, PlaytimeSeconds, null, null, percentTimeComplete);
                    uploadResponse = await userService.WorkoutHistory.SaveBuildAndRestoreWorkout(ContentSelection.CurrentSong?.Track?.Id, addRequest);
                    // Round progress is added only when a round is active and the upload returned
                    // a response; a failed upload leaves ResultId at -1.
                    if (PlaybackService.currentRound != null && uploadResponse != null)
                    {
                        await PlaybackService.currentRound.AddProgress(uploadResponse.workoutId, userService.WorkoutHistory);
                        if (PlaybackService.currentRound.JustCompleted)
                        {
                            AnalyticsClient.FinishRound(PlaybackService.currentRound, userService.Preferences.LastDifficulty);
                        }
                    }
                    result.ResultId = uploadResponse?.workoutId ?? -1;
                }
                else if (PlaybackService.gameType == WorkoutTypes.TrainerLedSparring)
                {
                    float percent = 0f;
                    try
                    {
                        // Hit percentage as thrown punches over hittable notes, e.g. 45 of 60
                        // gives 0.75, sent to the server as 75.
                        percent = (float)TotalPunchesThrown / (float)SongNoteCount;
                    }
                    catch {}

                    var addRequest = new AddSparringSessionRequest()
                    {
                        completedAt = completedAt,
                        playTimeSeconds = PlaytimeSeconds,
                        punchesThrown = TotalPunchesThrown,
                        punchesHit = PunchCount,
                        percent = (int)(percent * 100),
                        score = FinalScore,
                        maxCombo = BestStreak,
                        deviceId = headUnitService.HeadUnitTransport.LastConnectedSerialNumber.GetValueOrDefault().ToString(),
                        forceRating = AverageForceRating,
                        punchData = PunchData,
                        deviceType = DeviceType.Android.ToString(),
                        difficulty = ContentSelection.CurrentSong?.Track.Intensity ?? 0,
                        caloriesBurned = calculatedCalories
                    };

                    AnalyticsClient.ContentCompleted(ContentTypes.ToString(ContentSelection.CurrentSong?.Track?.WorkoutType ?? ContentTypes.WorkoutTypes.FreePlay), ContentSelection.CurrentSong, PlaytimeSeconds, TotalPunchesThrown, percent, percentTimeComplete, FinalScore, BestStreak, SongNoteCount, AverageForceRating);
                    uploadResponse = await userService.WorkoutHistory.SaveSparringSession(ContentSelection.CurrentSong?.Track?.Id, addRequest);
                    result.PersonalBest = uploadResponse?.isPersonalBest ?? false;
                    if (PlaybackService.currentRound != null && uploadResponse != null)
                    {
                        await PlaybackService.currentRound.AddProgress(uploadResponse.workoutId, userService.WorkoutHistory);
                        if (PlaybackService.currentRound.JustCompleted)
                        {
                            AnalyticsClient.FinishRound(PlaybackService.currentRound, userService.Preferences.LastDifficulty);
                        }
                    }

                    result.ResultId = uploadResponse?.workoutId ?? -1;
                    result.SocialImages = uploadResponse?.socialImages;
                    // An active match is marked completed and linked to the uploaded workout id,
                    // or to -1 without a response; the server's reply replaces the stored match.
                    if (PlaybackService.currentMatch != null)
                    {
                        PlaybackService.currentMatch = await userService.WorkoutHistory.UpdateMatch(new UpdateMatchRequest()
                        {
                            id = PlaybackService.currentMatch.id,
                            status = "COMPLETED",
                            workoutId = uploadResponse?.workoutId ?? -1
                        });
                    }
                }
                else
                {
                    float percent = 0f;
                    try
                    {
                        percent = (float)TotalPunchesThrown / (float)SongNoteCount;
                    }
                    catch {}

                    var addRequest = new AddTrainerWorkoutRequest()
                    {
                        completedAt = completedAt,
                        playTimeSeconds = PlaytimeSeconds,
                        punchesThrown = TotalPunchesThrown,
                        punchesHit = PunchCount,
                        percent = (int)(percent * 100),
                        score = FinalScore,
                        maxCombo = BestStreak,
                        deviceId = headUnitService.HeadUnitTransport.LastConnectedSerialNumber.GetValueOrDefault().ToString(),
                        forceRating = AverageForceRating,
                        punchData = PunchData,
                        deviceType = DeviceType.Android.ToString(),
                        difficulty = ContentSelection.CurrentSong?.Track.Intensity ?? 0,
                        caloriesBurned = calculatedCalories
                    };

                    AnalyticsClient.ContentCompleted(ContentTypes.ToString(ContentSelection.CurrentSong?.Track?.WorkoutType ?? ContentTypes.WorkoutTypes.FreePlay), ContentSelection.CurrentSong, PlaytimeSeconds, TotalPunchesThrown, percent, percentTimeComplete, FinalScore, BestStreak, SongNoteCount, AverageForceRating);
                    uploadResponse = await userService.WorkoutHistory.SaveTrainerWorkout(ContentSelection.CurrentSong?.Track?.Id, addRequest);
                    result.PersonalBest = uploadResponse?.isPersonalBest ?? false;
                    if (PlaybackService.currentRound != null && uploadResponse != null)
                    {
                        await PlaybackService.currentRound.AddProgress(uploadResponse.workoutId, userService.WorkoutHistory);
                        if (PlaybackService.currentRound.JustCompleted)
                        {
                            AnalyticsClient.FinishRound(PlaybackService.currentRound, userService.Preferences.LastDifficulty);
                        }
                    }

                    result.ResultId = uploadResponse?.workoutId ?? -1;
                    result.SocialImages = uploadResponse?.socialImages;
                    if (PlaybackService.currentMatch != null)
                    {
                        PlaybackService.currentMatch = await userService.WorkoutHistory.UpdateMatch(new UpdateMatchRequest()
                        {
                            id = PlaybackService.currentMatch.id,
                            status = "COMPLETED",
                            workoutId = uploadResponse?.workoutId ?? -1
                        });
                    }
                }
                // The end screen reads the result from this shared slot.
                PlaybackService.currentResult = result;

                // Playing more than half the track counts as completed content, e.g. more than 100
                // s of a 200 s track.
                if (PlaytimeSeconds > ContentSelection.CurrentSong.Track.LengthSeconds / 2.0f)
                {
                    PlaybackService.completedContentThisSession = true;
                }

                await NavigateAsync("EndScreen");
            }
        }

        private void OnDisconnect(object sender, EventArgs args) { this.OnDeviceDisconnect(); }

        /// <summary>
        /// Pausing first stops the video and idles the device. The flag is then cleared, the stop
        /// position recorded, and OnSongEnded called with a null sender, so the measured playtime
        /// is kept.
        /// </summary>
        private async Task Exit()
        {
            if (!PlaybackService.paused)
                await this.TogglePause();
            PlaybackService.paused = false;
            latestSeekTime = (uint)videoPlayer.Position.TotalMilliseconds;
            OnSongEnded(null, null);
        }

        /// <summary>
        /// A drag pauses playback so the slider shows the user's value (SliderValue returns the
        /// dragged value while paused) rather than the live position.
        /// </summary>
        private async Task SliderDragStarted()
        {
            AnalyticsClient.ContentSeeked(ContentTypes.ToString(ContentSelection.CurrentSong?.Track?.WorkoutType ?? ContentTypes.WorkoutTypes.FreePlay), ContentSelection.CurrentSong, this.SliderValue, false);
            if (!PlaybackService.paused)
                await this.TogglePause();
        }



        /// <summary>
        /// Seeks only while paused; playback resumes only through the pause button, whose resume
        /// path re-uploads notes from the new position. Example: slider 40 on a 300000 ms video
        /// seeks to 120000 ms.
        /// </summary>
        private void SliderDragCompleted()
        {
            if (!IsPaused)
            {
                return;
            }
            var seekToMS = (int)((SliderValue / 100d) * videoPlayer.Duration.TotalMilliseconds);
            AnalyticsClient.ContentSeeked(ContentTypes.ToString(ContentSelection.CurrentSong?.Track?.WorkoutType ?? ContentTypes.WorkoutTypes.FreePlay), ContentSelection.CurrentSong, this.SliderValue, true);
            videoPlayer.SeekTo(TimeSpan.FromMilliseconds(seekToMS));
            if (Device.RuntimePlatform == "Android")
            {
                seekFactor = 2;
            }        
        }

        /// <summary>
        /// While paused the view's drag value is returned; while playing, the sampled position
        /// percent.
        /// </summary>
        public double SliderValue
        {
            get
            {
                if (IsPaused)
                    return _sliderValue;
                return sliderValue.Value;
            }
            set { _sliderValue = value; }
        }

        /// <summary>
        /// The pause event is logged only after more than one second of play. Resuming is refused
        /// while offline. Pausing stops the video, drops the note subscription and idles the
        /// device. Resuming re-uploads the remaining notes, waits for the video to run, then
        /// restarts the game.
        /// </summary>
        private async Task TogglePause()
        {
            if (PlaytimeSeconds > 1)
                AnalyticsClient.ContentPaused(ContentTypes.ToString(ContentSelection.CurrentSong?.Track?.WorkoutType ?? ContentTypes.WorkoutTypes.FreePlay), ContentSelection.CurrentSong, PlaytimeSeconds, TotalPunchesThrown, this.SliderValue, !PlaybackService.paused);
            
            if (IsPaused && !this.CheckInternet()) return;

            PlaybackService.paused = !PlaybackService.paused;
            this.RaisePropertyChanged(nameof(IsPaused));
            if (PlaybackService.paused)
            {
                videoPlayer.Pause();
                notesSubscription?.Dispose();
                await headUnitService.HeadUnitTransport.Idle();
            }
            else
            {
                if (PlaybackService.deviceRequired && headUnitService.HeadUnitTransport.Connected)
                    await PauseLogic();
                await PlayVideo();
                if (PlaybackService.deviceRequired && headUnitService.HeadUnitTransport.Connected)
                    await StartGame(this.GetGameplayMS);
            }
        }

        /// <summary>
        /// Gameplay time relative to the last note upload: position minus the upload offset, the
        /// platform seek allowance and the user's device delay. Example: 65000 − 60000 − 200 − 100
        /// = 4700 ms.
        /// </summary>
        private uint GetGameplayMS()
        {
            return (uint) (videoPlayer.Position.TotalMilliseconds - AudioOffset -
                          (200 * seekFactor) -
                          userService.Preferences.DeviceDelay);
        }

        /// <summary>
        /// A second call while an upload is in progress returns at once; the flag is cleared in
        /// finally, so it is reset even when loading or uploading throws.
        /// </summary>
        private async Task PauseLogic()
        {
            lock (pauseLogicLock)
            {
                if (pauseLoading)
                    return;

                pauseLoading = true;
            }

            try
            {
                var track = await ContentSelection.CurrentSong?.Track.GetNotes(userService.Preferences.SouthpawMode,
                    0, default,
                    true);
                LoadingTrack = new List<Note>(track);
                uint remainingPlaytime = (uint)videoPlayer.Position.TotalMilliseconds;
                lock (loadingTrackLock)
                {
                    // Notes before the current position are dropped. Each later note is re-indexed
                    // from 0 and rebased to the position. Example at 60000 ms: notes at 59000,
                    // 61000 and 62500 become index 0 at 1000 and index 1 at 2500. The i-- keeps
                    // the loop on the note that moved into the removed slot.
                    for (var i = 0; i < LoadingTrack?.Count; i++)
                    {
                        if (LoadingTrack[i]?.TimeMS < remainingPlaytime)
                        {
                            LoadingTrack.RemoveAt(i--);
                        }
                        else
                        {
                            LoadingTrack[i].Index = (ushort)i;
                            LoadingTrack[i].TimeMS -= remainingPlaytime;
                        }
                    }
                }
                // Stored so GetGameplayMS measures time from this upload point, matching the
                // rebased note times.
                AudioOffset = remainingPlaytime;

                var uploadErrorResponse = await headUnitService.HeadUnitTransport.UploadTrack(LoadingTrack, new Progress<LoadProgress>());
                // Any upload state other than success is handled as a device disconnect, which
                // ends the session.
                if (uploadErrorResponse.State != DeviceResponse.States.Success)
                    this.OnDeviceDisconnect();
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
        /// On iOS the new level comes from the event arguments; other platforms read the system
        /// volume again. Both are scaled to the 0–100 slider.
        /// </summary>
        private void VolumeButton(object sender, EventArgs args)
        {
            if (Device.RuntimePlatform=="iOS")
            {
                VolumeSlider = ((VolumeChangedArgs) args).newValue * 100f;
                return;
            }
            VolumeSlider = volumeService.SystemVolume * 100f;
        }

        /// <summary>
        /// Pushes the slider value back to the system scale, e.g. 35 becomes 0.35.
        /// </summary>
        private void VolumeSliderDragged()
        {
            volumeService.SystemVolume = volumeSlider / 100f;
        }
    }
}
