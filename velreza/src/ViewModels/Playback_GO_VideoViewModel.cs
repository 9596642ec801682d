/*
 * Runs one video-led punching workout: a 33 ms timer, active only while Playing, reads the video
 * position and subtracts the user's audio and casting delays to get a device time. That time
 * drives the progress slider, the clock labels and a scheduler that releases upcoming notes, split
 * by pad onto the main thread. Punches from the head unit's GO transport are matched to the
 * nearest unscored note, judged on timing and hand, and published on the note streams. Pausing,
 * seeking and volume go through the shared PlaybackService flags and the platform player. When the
 * video finishes or the user exits, a result is built, uploaded by workout type, and the app moves
 * to the end screen or Home. SetupVideoPlayer must supply the player before playback starts, since
 * most members read it without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using velreza.Analytics;
using velreza.Controls.VideoPlayer;
using velreza.Infrastructure;
using Galnovik;
using Galnovik.Api.Models.Matches;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services;
using Galnovik.Services.Content;
using Galnovik.Services.Content.ServerResponses;
using Galnovik.Services.Gameplay;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.HeadUnit.Data;
using Galnovik.Services.User;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace velreza.ViewModels
{
    public class Playback_GO_VideoViewModel : Playback_Base
    {
        /// <summary>
        /// Fallback for the hit window when the user has no preference: 800 ms splits into 500 ms
        /// before a note (5/8) and 300 ms after it (3/8).
        /// </summary>
        public static int PUNCH_DETECT_LEEWAY = 800;
        /// <summary>
        /// About 30 ticks per second; every frame-driven value below is recomputed on this period.
        /// </summary>
        private static readonly TimeSpan frameTime = TimeSpan.FromMilliseconds(33);
        /// <summary>
        /// Static, so it is shared across instances; it is set on arrival and cleared on leaving.
        /// </summary>
        public static bool OnThisScreen = false;

        #region public variables

        /// <summary>
        /// Each pad stream filters the scheduled notes by pad and delivers them on the main thread,
        /// so views can bind to them directly.
        /// </summary>
        public IObservable<Note> Pad0NoteStream { get; }
        public IObservable<Note> Pad1NoteStream { get; }
        public IObservable<Note> Pad2NoteStream { get; }
        public IObservable<Note> Pad3NoteStream { get; }
        public IObservable<Note> Pad4NoteStream { get; }
        public IObservable<Note> Pad5NoteStream { get; }
        /// <summary>
        /// Ducks arrive on Pad.Six and uppercuts on Pad.Seven.
        /// </summary>
        public IObservable<Note> DuckNoteStream { get; }
        public IObservable<Note> UppercutNoteStream { get; }
        /// <summary>
        /// Carries one judged note per accepted punch, plus a delayed extra note when a double is
        /// credited automatically.
        /// </summary>
        public IObservable<Note> GONoteStream => goNoteStream;

        public ICommand StartCountdownCommand { get => startCountdownCommand; set => this.RaiseAndSetIfChanged(ref startCountdownCommand, value); }

        /// <summary>
        /// Set by the view. They run after a seek, before the player jumps, so lanes drop notes
        /// that belonged to the old position; unset commands are skipped.
        /// </summary>
        public ICommand ResetLane0 { get; set; }
        public ICommand ResetLane1 { get; set; }
        public ICommand ResetLane2 { get; set; }
        public ICommand ResetLane3 { get; set; }
        public ICommand ResetLane4 { get; set; }
        public ICommand ResetLane5 { get; set; }
        public ICommand ResetUppercutBar { get; set; }


        /// <summary>
        /// Refreshed from the base class interval whenever a player is present, so they can still
        /// change while the frame clock is held by Playing being false.
        /// </summary>
        public string TimeElapsed { get => timeElapsed?.Value; }
        public string TimeRemaining { get => timeRemaining?.Value; }

        /// <summary>
        /// Latest frame-clock device time, marshalled to the main thread; the punch handlers read
        /// it as "now".
        /// </summary>
        public uint CurrentDeviceTimeMS => currentDeviceTimeMS.Value;

        public string SongLength { get => songLength; set => this.RaiseAndSetIfChanged(ref songLength, value); }
        public string SongName { get => songName; set => this.RaiseAndSetIfChanged(ref songName, value); }
        public bool Playing { get => playing; set => this.RaiseAndSetIfChanged(ref playing, value); }

        /// <summary>
        /// Reads the shared flag directly, so TogglePause has to raise the change itself.
        /// </summary>
        public bool IsPaused => PlaybackService.paused;
        public bool IsTrainerLedWorkout => PlaybackService.gameType == ContentTypes.WorkoutTypes.Trainer || PlaybackService.gameType == ContentTypes.WorkoutTypes.Sparring;

        public string VideoSource => ContentSelection.CurrentSong?.Track.VideoURL;
        /// <summary>
        /// Both allowances are read on each call, so a preference change takes effect on the next
        /// punch.
        /// </summary>
        public static int PRE_PUNCH_ALLOWANCE => userService.Preferences.PRE_PUNCH_ALLOWANCE ?? (int)(PUNCH_DETECT_LEEWAY * 5.0 / 8.0);
        public static int POST_PUNCH_ALLOWANCE => userService.Preferences.POST_PUNCH_ALLOWANCE ?? (int)(PUNCH_DETECT_LEEWAY * 3.0 / 8.0);
        public IList<Note> AllNotes { get => allNotes; set => this.RaiseAndSetIfChanged(ref allNotes, value); }

        public float VolumeSlider { get => volumeSlider; set => this.RaiseAndSetIfChanged(ref volumeSlider, value); }

        public bool UseOnMomentStop { get => useOnMomentStop; set => this.RaiseAndSetIfChanged(ref useOnMomentStop, value); }

        public ushort LaneTimeLegth => laneTimeLength;

        /// <summary>
        /// While the song has not finished through the player's event, this is the player position
        /// truncated to whole seconds (61.9 s gives 61). After that event it is pinned to the track
        /// length.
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
        /// A new snapshot is built on each read, so values captured earlier do not follow later
        /// changes.
        /// </summary>
        public SessionResult SessionResult => new SessionResult
        {
            PunchCount = PunchCount,
            CurrentStreak = CurrentStreak,
            BestStreak = BestStreak,
            Score = FinalScore,
            AverageForceRating = AverageForceRating,
            Velocity = AverageVelocity,
            Difficulty = ContentSelection.CurrentSong?.Track?.Intensity ?? 0,
            SongNoteCount = SongNoteCount,
            PlaytimeSeconds = PlaytimeSeconds,
            LatestSeekTime = latestSeekTime,
            TotalPunchesThrown = TotalPunchesThrown
        };


        #endregion

        #region Commands
        public ReactiveCommand<Unit, Unit> StartGameplayCommand { get; set; }
        public ReactiveCommand<Unit, Unit> PauseButtonCommand { get; }
        public ReactiveCommand<Unit, Unit> CountdownDoneCommand { get; set; }
        public ReactiveCommand<Unit, Unit> SliderDragStartedCommand { get; set; }
        public ReactiveCommand<Unit, Unit> SliderDragCompletedCommand { get; set; }
        public ReactiveCommand<Unit, Unit> VolumeSliderDraggedCommand { get; private set; }

        #endregion

        #region Private variables
        /// <summary>
        /// Internal source for GONoteStream; only the punch handler pushes to it.
        /// </summary>
        private readonly Subject<Note> goNoteStream = new Subject<Note>();
        private IDisposable appSleepSubscription;

        private IDisposable goIndicationSubscription;
        private IDisposable goDataSubscription;
        private IDisposable nextNoteSubscription;
        List<Note> LoadingTrack;

        /// <summary>
        /// Once a punch is accepted, any further punch up to 20 ms later is logged as a double and
        /// never scored.
        /// </summary>
        private const uint validPunchInterval = 20;//msec
        /// <summary>
        /// Device time of the last punch that passed the double check; it is compared against
        /// validPunchInterval.
        /// </summary>
        private uint lastValidPunchTime;
        private string songLength = "";
        private string songName = "";
        /// <summary>
        /// Starts empty so that counts and loops work before a track arrives.
        /// </summary>
        private IList<Note> allNotes = Array.Empty<Note>();
        /// <summary>
        /// Notes already credited. The matcher skips them, so each note scores at most once; a
        /// credited double adds its second note here too.
        /// </summary>
        private List<Note> scoredNotes = new List<Note>();
        /// <summary>
        /// Field initialisers run before the constructor body, so the lane time comes from whatever
        /// song is selected when the view model is created and is not updated later.
        /// </summary>
        private ushort laneTimeLength = HeadUnitValues.LaneTimeFromDifficulty(ContentSelection.CurrentSong?.Difficulty ?? 0);
        private readonly IObservable<uint> frameClockTime;
        private readonly IObservable<Note> trackNoteStream;
        private ICommand startCountdownCommand;

        protected readonly ObservableAsPropertyHelper<string> timeElapsed;
        protected readonly ObservableAsPropertyHelper<string> timeRemaining;
        private readonly ObservableAsPropertyHelper<uint> currentDeviceTimeMS;

        private bool playing;
        private float volumeSlider;
        private bool useOnMomentStop;
        private readonly IObservable<long> frameClock;
        private const int fps = 30;
        /// <summary>
        /// Cursor into AllNotes for the scheduler. It is moved forwards and backwards by
        /// GetNextNote and reset to 0 when playback starts on a connected device.
        /// </summary>
        private int nextNoteIndex = 0;
        /// <summary>
        /// These are seeded from a SessionResult passed under the "score" key. prevPlaytimeSeconds
        /// is what makes StartPlayback seek back to the earlier position.
        /// </summary>
        private int prevPunchCount = 0;
        private int prevCurrentStreak = 0;
        private int prevBestStreak = 0;
        private float prevAverageForceRating = 0;
        private int prevTotalPunchesThrown = 0;
        private int prevPlaytimeSeconds = 0;



        private IPlatformVideoPlayer videoPlayer;

        /// <summary>
        /// Guarded by songEndedLock so results are uploaded once, whether the end comes from the
        /// player's finished event or from Exit.
        /// </summary>
        private bool songEnded = false;
        private readonly ObservableAsPropertyHelper<double> sliderValue;
        /// <summary>
        /// -1 means "use the player position"; OnSongEnded replaces it with the track length.
        /// </summary>
        private int playtimeOverride = -1;
        private object songEndedLock = new object();
        /// <summary>
        /// Holds the value the view writes while dragging; SliderValue returns it only while
        /// paused.
        /// </summary>
        private double _sliderValue;
        /// <summary>
        /// Held during a scheduler tick so an overlapping tick skips itself instead of moving the
        /// cursor at the same time.
        /// </summary>
        private readonly object nextNoteLock = new object();
        #endregion


        /// <summary>
        /// Builds every Rx pipeline up front. The head-unit subscriptions and the scheduler
        /// subscription start here, so punches are handled from construction on, not only after
        /// navigation.
        /// </summary>
        public Playback_GO_VideoViewModel(INavigationService navigationService, IUserService userService, IBluetoothService headUnitService, IContentService contentService, IVolumeService volumeService) : base(navigationService, userService, headUnitService, contentService, volumeService)
        {
            ExitCommand = ReactiveCommand.CreateFromTask(Exit);
            PauseButtonCommand = ReactiveCommand.CreateFromTask(TogglePause);
            CountdownDoneCommand = ReactiveCommand.Create(StartPlayback);
            SliderDragStartedCommand = ReactiveCommand.CreateFromTask(SliderDragStarted);
            SliderDragCompletedCommand = ReactiveCommand.Create(SliderDragCompleted);
            VolumeSliderDraggedCommand = ReactiveCommand.Create(VolumeSliderDragged);

            // Interval keeps ticking on the task pool. The Where on Playing only drops ticks, so
            // the slider, device time and scheduler all freeze while paused.
            frameClock = Observable.Interval(frameTime, RxApp.TaskpoolScheduler).Where(x => Playing);
            // Position as a percentage of duration; for example, 30000 ms of a 120000 ms video
            // gives 25.
            sliderValue = frameClock.Where(x => videoPlayer != null).Select(x => videoPlayer.Position.TotalMilliseconds.Div(videoPlayer.Duration.TotalMilliseconds) * 100).ToProperty(this, x => x.SliderValue);
            timeElapsed = interval.Where(_ => videoPlayer != null).Select(_ => TimeDisplay.MillisecondsToClockString(videoPlayer.Position.TotalMilliseconds)).ToProperty(this, x => x.TimeElapsed);
            timeRemaining = interval.Where(_ => videoPlayer != null).Select(_ => TimeDisplay.MillisecondsToClockString(videoPlayer.Duration.TotalMilliseconds - videoPlayer.Position.TotalMilliseconds)).ToProperty(this, x => x.TimeRemaining);
            // Device time is the video position shifted back by the audio and casting delays. For
            // example, 10000 ms with 150 ms audio and 50 ms casting delay gives 9800. A position
            // smaller than the delays is held at zero rather than going negative.
            frameClockTime = frameClock.Select(_ => (uint)Math.Max(0d, videoPlayer.Position.TotalMilliseconds - userService.Preferences.AudioDelay - userService.Preferences.CastingDelay));
            currentDeviceTimeMS = frameClockTime.ToProperty(this, x => x.CurrentDeviceTimeMS, scheduler: RxApp.MainThreadScheduler);
            // GetNextNote subscribes to the clock at once. Nulls are filtered out so pad streams
            // receive only real notes.
            trackNoteStream = GetNextNote(frameClockTime).Where(x => x != null);
            Pad0NoteStream = trackNoteStream.Where(x => x.Pad == Pad.Zero).ObserveOn(RxApp.MainThreadScheduler);
            Pad1NoteStream = trackNoteStream.Where(x => x.Pad == Pad.One).ObserveOn(RxApp.MainThreadScheduler);
            Pad2NoteStream = trackNoteStream.Where(x => x.Pad == Pad.Two).ObserveOn(RxApp.MainThreadScheduler);
            Pad3NoteStream = trackNoteStream.Where(x => x.Pad == Pad.Three).ObserveOn(RxApp.MainThreadScheduler);
            Pad4NoteStream = trackNoteStream.Where(x => x.Pad == Pad.Four).ObserveOn(RxApp.MainThreadScheduler);
            Pad5NoteStream = trackNoteStream.Where(x => x.Pad == Pad.Five).ObserveOn(RxApp.MainThreadScheduler);
            DuckNoteStream = trackNoteStream.Where(x => x.Pad == Pad.Six).ObserveOn(RxApp.MainThreadScheduler);
            UppercutNoteStream = trackNoteStream.Where(x => x.Pad == Pad.Seven).ObserveOn(RxApp.MainThreadScheduler);

            // Judges each punch. A punch outside a punch section, or inside the double interval,
            // is only recorded in PunchData. Otherwise it is matched to the nearest unscored note,
            // checked for timing and hand, and published.
            goIndicationSubscription = headUnitService.GOTransport.NoteStream.Subscribe(punch =>
            {
                if (!IsDuringPunchSection((int)CurrentDeviceTimeMS, ContentSelection.CurrentSong?.Track?.PunchGaps, AllNotes))
                {
                    PunchData.Add(new Note((ushort)PunchCount, CurrentDeviceTimeMS, Pad.None, false, 0, true, null, false, false, false, punch));
                    return;
                }
                // For example, with the last accepted punch at 5000 ms, a punch at 5015 ms is
                // within 5020 and is logged as a double. A punch at 5030 ms becomes the new
                // reference.
                if (CurrentDeviceTimeMS <= lastValidPunchTime + validPunchInterval)//doubles check
                {
                    PunchData.Add(new Note((ushort)PunchCount, CurrentDeviceTimeMS, Pad.None, false,0, true, null, true, false, true,  punch));
                    return;
                }
                else
                    lastValidPunchTime = CurrentDeviceTimeMS;

                var canonPunch = Pad.Zero;
                bool isHit = false;
                int punchTimingDelta = int.MaxValue;
                Note matchedPunch = null;
                Note followingDouble = null;
                int matchedIndex = 0;
                // Assumes AllNotes is sorted by time and walks forward until the distance stops
                // shrinking. The unsigned difference wraps and the int cast turns it back into a
                // signed value, so 1350 − 1400 gives −50 and a distance of 50. Scored notes are
                // stepped over without lowering the best distance.
                foreach (var note in AllNotes)
                {
                    int deltaTime = Math.Abs((int)(CurrentDeviceTimeMS - note.TimeMS));
                    if (deltaTime >= punchTimingDelta)
                        break;

                    if (!scoredNotes.Contains(note))
                    {
                        punchTimingDelta = deltaTime;
                        matchedPunch = note;
                    }
                    // Counts every visited note, so after the break it usually points at the note
                    // just after the match. For a punch at 1350 against notes at 1000, 1400 and
                    // 1800, the match is 1400 and the index ends at 2 (the 1800 note).
                    matchedIndex++;
                }
                if (matchedPunch != null)
                {
                    // If the next note, or the one after two back-to-back uppercuts, is closer
                    // than the GiveawayGoDoubles preference and uses the same hand, it is credited
                    // along with the match. For example, Pad.One at 2000 and Pad.Three at 2150
                    // with a 200 ms preference pair up.
                    canonPunch = matchedPunch.Pad;
                    if (AllNotes.Count > matchedIndex)
                    {
                        var nextNote = AllNotes[matchedIndex];
                        if (matchedPunch.Pad == Pad.Seven &&
                            nextNote.Pad == Pad.Seven &&
                            AllNotes.Count > matchedIndex + 1)
                            nextNote = AllNotes[matchedIndex + 1];
                        if ((nextNote.TimeMS - matchedPunch.TimeMS) < userService.Preferences.GiveawayGoDoubles &&
                            Hand(nextNote.Pad) == Hand(matchedPunch.Pad))
                            followingDouble = nextNote;
                    }
                }

                // With no unscored note, matchedPunch is null; the exception from reading it is
                // logged and the punch goes out as a miss on Pad.Zero.
                try
                {
                    isHit = IsHit((int)CurrentDeviceTimeMS, (int)matchedPunch.TimeMS) &&
                        IsCorrectPad(punch.Chirality, canonPunch);
                    if (isHit)
                    {
                        scoredNotes.Add(matchedPunch);
                        if (followingDouble != null)
                            scoredNotes.Add(followingDouble);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);
                }
                // The same judged note goes to both the GO stream and the base class note stream.
                goNoteStream.OnNext(new Note((ushort)PunchCount, CurrentDeviceTimeMS, canonPunch, isHit, 0, true, null, true, false, false, punch));
                noteStream.OnNext(new Note((ushort)PunchCount, CurrentDeviceTimeMS, canonPunch, isHit, 0, true, null, true, false, false, punch));
                // The double's note is released when its own time comes: with the double at 2150
                // and the device time at 2010, the delay is 140 ms. A time already past wraps
                // negative and is clamped to 0, so it fires at once. The speed reported is the
                // first punch's.
                if (followingDouble != null && isHit)
                {
                    Task.Delay(Math.Max(0, (int)(followingDouble.TimeMS - CurrentDeviceTimeMS))).ContinueWith(t => { 
                        goNoteStream.OnNext(new Note((ushort)PunchCount, followingDouble.TimeMS, canonPunch, true, 0, true, null, true, false, false, null));
                        noteStream.OnNext(new Note((ushort)PunchCount, followingDouble.TimeMS, canonPunch, true, 0, true, null, true, false, false, null));
                        noteDataStream.OnNext(new Note((ushort)PunchCount, followingDouble.TimeMS, Pad.Zero, false, 0, true, punch.Speed, true, true, false, null));
                    });
                }
            });
            // Follow-up data for a punch. Outside a punch section it is only stored in PunchData;
            // inside, its speed is forwarded on the note data stream.
            goDataSubscription = headUnitService.GOTransport.NoteUpdateStream.Subscribe(punch =>
            {
                if (!IsDuringPunchSection((int)CurrentDeviceTimeMS, ContentSelection.CurrentSong?.Track?.PunchGaps, AllNotes))
                {
                    PunchData.Add(new Note((ushort)PunchCount, CurrentDeviceTimeMS, Pad.None, false, 0, true, null, false, true, false, punch));
                    return;
                }
                noteDataStream.OnNext(new Note((ushort)PunchCount, CurrentDeviceTimeMS, Pad.None, false, 0, true, punch.Speed, true, true, false, punch));
            });
            SongName = ContentSelection.CurrentSong?.Track.Name;
            SongLength = TimeDisplay.SecondsToClockString(ContentSelection.CurrentSong?.Track.LengthSeconds ?? 0);
        }
        /// <summary>
        /// Treats both no access and local-only access as offline: it pauses if playing, raises the
        /// base class internet-lost handling, and returns false so callers abort.
        /// </summary>
        private bool CheckInternet()
        {
            if (Connectivity.NetworkAccess == NetworkAccess.None || Connectivity.NetworkAccess == NetworkAccess.Local)
            {
                if (!IsPaused)
                    TogglePause();
                InternetLost();
                return false;
            }
            return true;
        }

        public override string Title => "WORKOUT";
        /// <summary>
        /// Falls back to Trainer when no song is selected.
        /// </summary>
        public override string Subtitle => ContentTypes.ToString(ContentSelection.CurrentSong?.Track.WorkoutType ?? ContentTypes.WorkoutTypes.Trainer);

        #region public functions
        /// <summary>
        /// Replaces AllNotes when a "track" parameter is passed, which the scheduler and matcher
        /// read from then on. It then fetches the notes again only to count hittable ones for
        /// SongNoteCount. Everything after the await runs later, since the method is async void.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            OnThisScreen = true;
            base.OnNavigatedTo(parameters);
            if (parameters.ContainsKey("track"))
            {
                AllNotes = (IList<Note>)parameters["track"];
            }
            volumeService.ButtonClicked += VolumeButton;
            // System volume is 0 to 1 and the slider is 0 to 100.
            VolumeSlider = volumeService.SystemVolume * 100;
            var tmpNotes = await ContentSelection.CurrentSong?.Track?.GetNotes(userService.Preferences.SouthpawMode, 0, CancellationToken.None, false);
            SongNoteCount = tmpNotes != null ? tmpNotes.HitCount(true) : 0;
            appSleepSubscription = App.Asleep.Subscribe(OnSleep);

            SetScoreDefaults(parameters);
            Interupt += PausePlayback;
        }
        /// <summary>
        /// Undoes the hookups made on arrival and in the constructor. The player must still be set
        /// here, because Stop and RemoveFinishedEvent are called on it.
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
            currentDeviceTimeMS?.Dispose();
            appSleepSubscription?.Dispose();
            goIndicationSubscription?.Dispose();
            goDataSubscription?.Dispose();
            nextNoteSubscription?.Dispose();

            // iOs - disposing of player does not really stop it playing.
            // for now we just play silence to cover it
            if (Device.RuntimePlatform == "iOS")
            {
                // The resource name must match the path of the embedded Blank.wav in the App
                // assembly.
                System.IO.Stream stream = typeof(App).GetTypeInfo().Assembly.GetManifestResourceStream("velreza.Audio.Blank.wav");
                Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.Current.Load(stream);
            }
            Interupt -= PausePlayback;
        }

        /// <summary>
        /// Handler for the base class Interupt event. It pauses only when playing, because
        /// TogglePause would otherwise resume.
        /// </summary>
        async void PausePlayback(object sender, EventArgs args)
        {
            if (!PlaybackService.paused)
                await TogglePause();
        }

        /// <summary>
        /// Restores counters from a SessionResult passed under "score". The change notifications
        /// are raised whenever the key is present, even if its value is null, so the view re-reads
        /// the base class values.
        /// </summary>
        void SetScoreDefaults(INavigationParameters parameters)
        {
            if (parameters.ContainsKey("score"))
            {
                var score = (SessionResult)parameters["score"];
                if (score != null)
                {
                    prevPunchCount = score.PunchCount;
                    prevCurrentStreak = score.CurrentStreak;
                    prevBestStreak = score.BestStreak;
                    prevAverageForceRating = score.AverageForceRating;
                    prevTotalPunchesThrown = score.TotalPunchesThrown;
                    latestSeekTime = score.LatestSeekTime;
                    prevPlaytimeSeconds = score.PlaytimeSeconds;
                }
                this.RaisePropertyChanged(nameof(PunchCount));
                this.RaisePropertyChanged(nameof(CurrentStreak));
                this.RaisePropertyChanged(nameof(BestStreak));
                this.RaisePropertyChanged(nameof(AverageForceRating));
            }
        }

        //Handler that is called when device disconnect is detected
        public override async void OnDeviceDisconnect()
        {
            // Exit uploads the result and navigates before the base class disconnect handling
            // runs.
            await Exit();
            base.OnDeviceDisconnect();
        }
        /// <summary>
        /// Going to sleep reuses the slider-drag path, which logs a seek event and pauses playback.
        /// </summary>
        private async void OnSleep(bool aSleep)
        {
            if (aSleep)
                await SliderDragStarted();
        }

        /// <summary>
        /// The player's source comes from the current song's video URL at the moment of this call.
        /// </summary>
        public void SetupVideoPlayer(IPlatformVideoPlayer player)
        {
            videoPlayer = player;
            player.Source = VideoSource;
        }

        public override void OnAppearing()
        {
            // A count-in runs only when the preference is on, the screen is not reconnecting and
            // the track does not skip it. Otherwise playback starts directly; CountdownDoneCommand
            // leads to the same StartPlayback.
            if (userService.Preferences.CountIn && !PlaybackService.reconnecting && !(ContentSelection.CurrentSong?.Track?.SkipCountdown == true))
            {
                StartCountdownCommand?.Execute(null);
            }
            else
            {
                StartPlayback();
            }
            // Cleared after the check, so the reconnect flag affects only one appearance.
            PlaybackService.reconnecting = false;
            base.OnAppearing();
        }
        #endregion
        #region private functions
        /// <summary>
        /// When the device is required and Connected equals 2, it waits for the video to actually
        /// move, then rewinds the note cursor and sets Playing so the frame clock runs. The other
        /// branch only starts the player and does not set Playing. Any exception is logged and
        /// playback setup stops there.
        /// </summary>
        private async void StartPlayback()
        {
            try
            {
                if (!CheckInternet())
                    return;

                if (PlaybackService.deviceRequired && headUnitService.GOTransport.Connected == 2)
                {
                    var track = await ContentSelection.CurrentSong?.Track.GetNotes(userService.Preferences.SouthpawMode, 0, CancellationToken.None, true);
                    LoadingTrack = new List<Note>(track);

                    await PlayVideo();
                    nextNoteIndex = 0;
                    Playing = true;
                }
                else
                {
                    videoPlayer.Play();
                }
                AnalyticsClient.ContentStarted(ContentTypes.ToString(ContentSelection.CurrentSong?.Track?.WorkoutType ?? default(ContentTypes.WorkoutTypes)), ContentSelection.CurrentSong);
                // When resuming an earlier session, it waits for buffering to end and seeks to the
                // saved second. It then toggles pause twice, on that path and always on Android;
                // the second toggle goes through PlayVideo and sets Playing to true.
                if (prevPlaytimeSeconds > 0 || Device.RuntimePlatform == Device.Android)
                {
                    if (prevPlaytimeSeconds > 0)
                    {
                        while (videoPlayer.Buffering)
                        {
                            await Task.Delay(100);
                        }
                        videoPlayer.SeekTo(TimeSpan.FromSeconds(prevPlaytimeSeconds));
                    }
                    await TogglePause();
                    await TogglePause();
                }
                // Attached only after the resume seek, so the finished handler is registered once
                // playback has been set up.
                videoPlayer.AddFinishedEvent(OnSongEnded);
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }
        /// <summary>
        /// Polls every 50 ms until buffering ends, starts the player, then waits until the position
        /// passes 1 ms. Callers set Playing afterwards, so the frame clock never starts on a
        /// stalled zero position.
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
        /// <summary>
        /// The lock makes the rest run once. A non-null sender means the player's finished event,
        /// which pins playtime to the track length and records the final position; Exit passes null
        /// after storing the seek time itself.
        /// </summary>
        private async void OnSongEnded(object sender, EventArgs e)
        {
            lock (songEndedLock)
            {
                if (songEnded)
                    return;
                songEnded = true;
            }
            if (sender != null)
            {
                playtimeOverride = ContentSelection.CurrentSong?.Track?.LengthSeconds ?? -1;
                latestSeekTime = videoPlayer.Position.TotalMilliseconds;
            }

            var completedAt = DateTime.UtcNow.ToString("o");
            var percentTimeComplete = 0f;
            try
            {
                // For example, 90 of 180 seconds gives 0.5. Any exception leaves it at 0.
                percentTimeComplete = (float)PlaytimeSeconds / ContentSelection.CurrentSong.Track.LengthSeconds;
            }
            catch { }
            // Intro videos only record completion time and playtime, then go Home instead of to
            // the end screen.
            if (ContentSelection.CurrentSong?.Track.WorkoutType == ContentTypes.WorkoutTypes.Intro)
            {
                var result = new AddIntroVideoRequest
                {
                    completedAt = completedAt,
                    playTimeSeconds = PlaytimeSeconds
                };
                AnalyticsClient.ContentCompleted(ContentTypes.ToString(ContentSelection.CurrentSong?.Track?.WorkoutType ?? default(ContentTypes.WorkoutTypes)), ContentSelection.CurrentSong, PlaytimeSeconds, percentTimeComplete: percentTimeComplete);
                await userService.WorkoutHistory.SaveIntroVideo(ContentSelection.CurrentSong?.Track.Id, result);
                await NavigateAsync("Home", animated: false);
            }
            else
            {
                var result = SessionResult;
                float? weight = (await userService.WorkoutHistory.GetProfile()).userInfo.weightKg;
                int? calories = null;
                // Calories are estimated only when the profile has a weight: hours × kg × MET,
                // with MET 4.2 by default, 5.3 for intensity 1 and 6.2 for intensity 2. For
                // example, 1800 s at 70 kg gives 0.5 × 70 × 4.2 = 147.
                if (weight.HasValue)
                {
                    var met = 4.2f;
                    switch(ContentSelection.CurrentSong?.Track.Intensity)
                    {
                        case 1:
                            met = 5.3f;
                            break;
                        case 2:
                            met = 6.2f;
                            break;
                    }
                    var hrsExercise = result.PlaytimeSeconds * weight / 3600;
                    var kcals = hrsExercise * met;
                    calories = (int)Math.Round(kcals.Value);
                }

                AddWorkoutResponse uploadResponse;
                // Build-and-restore uploads carry no punch data or calories, only time, device and
                // difficulty.
                if (PlaybackService.gameType == ContentTypes.WorkoutTypes.BuildAndRestore)
                {
                    var req = new AddBuildAndRestoreWorkoutRequest
                    {
                        completedAt = completedAt,
                        playTimeSeconds = PlaytimeSeconds,
                        deviceId = headUnitService.HeadUnitTransport.LastConnectedSerialNumber.GetValueOrDefault().ToString(),
                        deviceType = DeviceType.Android.ToString(),
                        difficulty = ContentSelection.CurrentSong?.Track.Intensity ?? 0
                    };
                    AnalyticsClient.ContentCompleted(ContentTypes.ToString(ContentSelection.CurrentSong?.Track?.WorkoutType ?? default(ContentTypes.WorkoutTypes)), ContentSelection.CurrentSong, PlaytimeSeconds, percentTimeComplete: percentTimeComplete);
                    uploadResponse = await userService.WorkoutHistory.SaveBuildAndRestoreWorkout(ContentSelection.CurrentSong?.Track?.Id, req);
                    // Round progress is added only when a round is active and the upload returned
                    // a response.
                    if (PlaybackService.currentRound != null && uploadResponse != null)
                    {
                        await PlaybackService.currentRound.AddProgress(uploadResponse.workoutId, userService.WorkoutHistory);
                        if (PlaybackService.currentRound.JustCompleted)
                            AnalyticsClient.FinishRound(PlaybackService.currentRound, userService.Preferences.LastDifficulty);
                    }

                    // -1 marks a result whose upload returned nothing.
                    result.ResultId = uploadResponse?.workoutId ?? -1;
                }
                else if (PlaybackService.gameType == ContentTypes.WorkoutTypes.Sparring)
                {
                    // Share of hittable notes that drew a punch; for example, 90 thrown against
                    // 120 notes gives 0.75, sent as 75.
                    var throwPercent = 0f;
                    try
                    {
                        throwPercent = (float)TotalPunchesThrown / (float)SongNoteCount;
                    }
                    catch { }
                    var req = new AddSparringSessionRequest
                    {
                        completedAt = completedAt,
                        playTimeSeconds = PlaytimeSeconds,
                        deviceId = headUnitService.HeadUnitTransport.LastConnectedSerialNumber.GetValueOrDefault().ToString(),
                        punchesThrown = TotalPunchesThrown,
                        punchesHit = PunchCount,
                        velocity = AverageVelocity / 2.237f,
                        percent = (int)(throwPercent * 100),
                        score = FinalScore,
                        punchData = this.PunchData,
                        deviceType = DeviceType.Android.ToString(),
                        difficulty = ContentSelection.CurrentSong?.Track.Intensity ?? 0,
                        maxCombo = BestStreak,
                        caloriesBurned = calories
                    };
                    AnalyticsClient.ContentCompleted(ContentTypes.ToString(ContentSelection.CurrentSong?.Track?.WorkoutType ?? default(ContentTypes.WorkoutTypes)), ContentSelection.CurrentSong, PlaytimeSeconds, TotalPunchesThrown, throwPercent, percentTimeComplete, FinalScore, BestStreak, SongNoteCount, AverageForceRating);
                    uploadResponse = await userService.WorkoutHistory.SaveSparringSession(ContentSelection.CurrentSong?.Track?.Id, req);
                    result.PersonalBest = uploadResponse?.isPersonalBest ?? false;
                    if (PlaybackService.currentRound != null && uploadResponse != null)
                    {
                        await PlaybackService.currentRound.AddProgress(uploadResponse.workoutId, userService.WorkoutHistory);
                        if (PlaybackService.currentRound.JustCompleted)
                            AnalyticsClient.FinishRound(PlaybackService.currentRound, userService.Preferences.LastDifficulty);
                    }
                    result.ResultId = uploadResponse?.workoutId ?? -1;
                    result.SocialImages = uploadResponse?.socialImages;
                    // An active match is marked completed and linked to the new workout id, and
                    // the returned match replaces the shared one.
                    if (PlaybackService.currentMatch != null)
                    {
                        PlaybackService.currentMatch = await userService.WorkoutHistory.UpdateMatch(new UpdateMatchRequest
                        {
                            id = PlaybackService.currentMatch.id,
                            status = MatchState.COMPLETED.ToString(),
                            workoutId = uploadResponse?.workoutId ?? -1
                        });
                    }
                }
                else
                {
                    var throwPercent = 0f;
                    try
                    {
                        throwPercent = (float)TotalPunchesThrown / (float)SongNoteCount;
                    }
                    catch { }
                    var req = new AddTrainerWorkoutRequest
                    {
                        completedAt = completedAt,
                        playTimeSeconds = PlaytimeSeconds,
                        deviceId = headUnitService.HeadUnitTransport.LastConnectedSerialNumber.GetValueOrDefault().ToString(),
                        punchesThrown = TotalPunchesThrown,
                        punchesHit = PunchCount,
                        velocity = AverageVelocity / 2.237f,
                        percent = (int)(throwPercent * 100),
                        score = FinalScore,
                        punchData = this.PunchData,
                        deviceType = DeviceType.Android.ToString(),
                        difficulty = ContentSelection.CurrentSong?.Track.Intensity ?? 0,
                        maxCombo = BestStreak,
                        caloriesBurned = calories
                    };
                    AnalyticsClient.ContentCompleted(ContentTypes.ToString(ContentSelection.CurrentSong?.Track?.WorkoutType ?? default(ContentTypes.WorkoutTypes)), ContentSelection.CurrentSong, PlaytimeSeconds, TotalPunchesThrown, throwPercent, percentTimeComplete, FinalScore, BestStreak, SongNoteCount, AverageForceRating);
                    uploadResponse = await userService.WorkoutHistory.SaveTrainerWorkout(ContentSelection.CurrentSong?.Track?.Id, req);
                    result.PersonalBest = uploadResponse?.isPersonalBest ?? false;
                    if (PlaybackService.currentRound != null && uploadResponse != null)
                    {
                        await PlaybackService.currentRound.AddProgress(uploadResponse.workoutId, userService.WorkoutHistory);
                        if (PlaybackService.currentRound.JustCompleted)
                            AnalyticsClient.FinishRound(PlaybackService.currentRound, userService.Preferences.LastDifficulty);
                    }
                    result.ResultId = uploadResponse?.workoutId ?? -1;
                    result.SocialImages = uploadResponse?.socialImages;
                    if (PlaybackService.currentMatch != null)
                    {
                        PlaybackService.currentMatch = await userService.WorkoutHistory.UpdateMatch(new UpdateMatchRequest
                        {
                            id = PlaybackService.currentMatch.id,
                            status = MatchState.COMPLETED.ToString(),
                            workoutId = uploadResponse?.workoutId ?? -1
                        });
                    }
                }
                // The end screen reads this shared result. The session counts as completed content
                // once more than half the track has played, for example more than 90 s of 180.
                PlaybackService.currentResult = result;
                if (PlaytimeSeconds > ContentSelection.CurrentSong.Track.LengthSeconds / 2f)
                    PlaybackService.completedContentThisSession = true;
                await NavigateAsync("EndScreen", animated: false);
            }
        }

        /// <summary>
        /// Pauses if needed, then clears the shared paused flag before the end-of-song path runs.
        /// The null sender keeps PlaytimeSeconds based on the player position rather than the full
        /// track length.
        /// </summary>
        private async Task Exit()
        {
            if (!PlaybackService.paused)
                await TogglePause();
            PlaybackService.paused = false;
            latestSeekTime = (uint)videoPlayer.Position.TotalMilliseconds;
            OnSongEnded(null, null);
        }

        /// <summary>
        /// Logs the seek start with the current slider position and pauses, so SliderValue switches
        /// to the value the view is dragging.
        /// </summary>
        private async Task SliderDragStarted()
        {
            AnalyticsClient.ContentSeeked(ContentTypes.ToString(ContentSelection.CurrentSong?.Track?.WorkoutType ?? default(ContentTypes.WorkoutTypes)), ContentSelection.CurrentSong, SliderValue, false);
            if (!PlaybackService.paused)
                await TogglePause();
        }
        /// <summary>
        /// Acts only while paused. SliderValue then returns the dragged value, which is converted
        /// from a percentage to milliseconds; for example, 25 of a 120000 ms video seeks to 30000.
        /// Lanes are cleared before the jump, and playback stays paused.
        /// </summary>
        private void SliderDragCompleted()
        {
            if (!IsPaused)
                return;
            var seekTo = (int)((SliderValue / 100) * videoPlayer.Duration.TotalMilliseconds);

            AnalyticsClient.ContentSeeked(ContentTypes.ToString(ContentSelection.CurrentSong?.Track?.WorkoutType ?? default(ContentTypes.WorkoutTypes)), ContentSelection.CurrentSong, SliderValue, true);
            ResetLane0?.Execute(null);
            ResetLane1?.Execute(null);
            ResetLane2?.Execute(null);
            ResetLane3?.Execute(null);
            ResetLane4?.Execute(null);
            ResetLane5?.Execute(null);
            ResetUppercutBar?.Execute(null);
            videoPlayer.SeekTo(TimeSpan.FromMilliseconds(seekTo));
        }

        /// <summary>
        /// While paused it returns the value last written by the view; while playing it returns the
        /// frame-clock percentage, and written values are ignored.
        /// </summary>
        public double SliderValue
        {
            get
            {
                if (IsPaused)
                    return _sliderValue;
                return sliderValue.Value;
            }

            set
            {
                _sliderValue = value;
            }
        }

        /// <summary>
        /// Analytics are sent only after the first second of play. A resume is refused while
        /// offline. Pausing stops the player, clears Playing to freeze the frame clock, and
        /// disposes the base note subscription. Resuming waits for the video to move before setting
        /// Playing.
        /// </summary>
        private async Task TogglePause()
        {
            if (PlaytimeSeconds > 1)
                AnalyticsClient.ContentPaused(ContentTypes.ToString(ContentSelection.CurrentSong?.Track?.WorkoutType ?? default(ContentTypes.WorkoutTypes)), ContentSelection.CurrentSong, PlaytimeSeconds, TotalPunchesThrown, SliderValue, !PlaybackService.paused);
            if (IsPaused && !CheckInternet())
                return;
            PlaybackService.paused = !PlaybackService.paused;
            this.RaisePropertyChanged(nameof(IsPaused));
            if (PlaybackService.paused)
            {
                videoPlayer.Pause();
                Playing = false;
                if (notesSubscription != null)
                    notesSubscription.Dispose();
            }
            else
            {
                await PlayVideo();
                Playing = true;
            }
        }

        private void VolumeButton(object sender, EventArgs args)
        {
            // On iOS the event args carry the new 0 to 1 level; elsewhere the system volume is
            // read again. Both are scaled to 0 to 100.
            if (Device.RuntimePlatform == Device.iOS)
                VolumeSlider = ((VolumeChangedArgs)args).newValue * 100;
            else
                VolumeSlider = volumeService.SystemVolume * 100;
        }
        private void VolumeSliderDragged()
        {
            // Converts the 0 to 100 slider back to the 0 to 1 system level.
            volumeService.SystemVolume = volumeSlider / 100f;
        }

        /// <summary>
        /// subscribes to a frame clock to check if the next note needs to be sent according to the StreamTime
        /// </summary>
        private IObservable<Note> GetNextNote(IObservable<uint> observable)
        {
            // Each tick skips notes already behind the device time and releases at most one note
            // no later than time + 2 × laneTimeLength. With a lane time of 1500 and a time of
            // 10000, the window ends at 13000, so a note at 10500 is released and one at 13500
            // waits. After a backward seek, the cursor steps back to the first note beyond the
            // window. If every remaining note is behind, the index runs past the end, the
            // exception is logged, and later ticks fail the range check.
            var processor = new Subject<Note>();
            nextNoteSubscription = observable.Subscribe(time =>                                //Subscribe to RxClock
            {
                if (!Monitor.TryEnter(nextNoteLock))
                    return;            //if runtonext hasn't finished return
                try
                {
                    if (AllNotes != null && nextNoteIndex >= 0 && nextNoteIndex < AllNotes.Count)   //checking range
                    {
                        while (AllNotes[nextNoteIndex].TimeMS < time)
                            nextNoteIndex++;
                        var windowEnd = (time + laneTimeLength * 2);
                        if (AllNotes[nextNoteIndex].TimeMS > windowEnd)
                        {
                            if (nextNoteIndex != 0 && AllNotes[nextNoteIndex - 1].TimeMS > windowEnd)
                                while (nextNoteIndex != 0 && AllNotes[nextNoteIndex - 1].TimeMS > windowEnd)
                                    nextNoteIndex--;
                            if (AllNotes[nextNoteIndex].TimeMS > windowEnd)
                                return;
                        }
                        processor.OnNext(AllNotes[nextNoteIndex++]);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);
                }
                finally
                {
                    Monitor.Exit(nextNoteLock);
                }
            }, () => processor.Dispose());
            return processor;
        }
        /// <summary>
        /// The window includes both ends; with the 500/300 defaults, a note at 2000 accepts punches
        /// from 1500 to 2300 ms.
        /// </summary>
        public static bool IsHit(int punchedTime, int canonTime)
        {
            return canonTime - PRE_PUNCH_ALLOWANCE <= punchedTime &&
                   punchedTime <= canonTime + POST_PUNCH_ALLOWANCE;
        }
        /// <summary>
        /// Pads One and Three need a left punch and Two and Four a right one; Zero, Five and Seven
        /// accept either. Six and any other pad never match.
        /// </summary>
        public static bool IsCorrectPad(char chirality, Pad pad)
        {
            switch (pad)
            {
                case Pad.One:
                case Pad.Three:
                    return chirality == 'L';
                case Pad.Two:
                case Pad.Four:
                    return chirality == 'R';
                case Pad.Zero:
                case Pad.Five:
                case Pad.Seven:
                    return chirality == 'L' || chirality == 'R';
                default:
                    return false;
            }
        }
        /// <summary>
        /// Without gaps, every time counts. A time more than 1 s before the first note or after the
        /// last note is outside. Otherwise it is inside if it falls within 1 s of the last gap's
        /// next punch or later, or before the LastPunch + 1 s of the first gap whose NextPunch − 1
        /// s it does not exceed. For example, with one gap from 30000 to 45000, 30800 counts but
        /// 31500 does not.
        /// </summary>
        private bool IsDuringPunchSection(int punchedTime, List<PunchGap> punchGaps, IList<Note> allNotes)
        {
            int leeway = 1000; // ms
            if (punchGaps == null || punchGaps.Count == 0)
                return true;
            if (allNotes != null && allNotes.Count > 0)
            {
                if (punchedTime < allNotes[0].TimeMS - leeway ||
                    punchedTime > allNotes.Last().TimeMS + leeway)
                    return false;
            }
            if (punchGaps.Last().NextPunch - leeway < punchedTime)
                return true;
            PunchGap previous = punchGaps[0];
            foreach (var g in punchGaps)
            {
                previous = g;
                if (punchedTime <= g.NextPunch - leeway)
                    break;
            }
            return punchedTime < previous.LastPunch + leeway;
        }
        /// <summary>
        /// Used only to pair doubles: pads One and Three give -1, Two and Four give 1, Seven gives
        /// 2, and every other pad shares 0, so two different pads among those can still pair.
        /// </summary>
        private int Hand(Pad pad)
        {
            switch (pad)
            {
                case Pad.One:
                case Pad.Three:
                    return -1;
                case Pad.Two:
                case Pad.Four:
                    return 1;
                case Pad.Seven:
                    return 2;
                default: return 0;
            }
        }
        #endregion
    }
}
