/*
 * Runs one rhythm-punching song screen. The audio player's position, less the user's audio delay,
 * drives a clock of about 30 ticks a second. That clock feeds each note to its pad a little before
 * the note is due, and updates the progress and time labels. The pads report taps back through
 * ThumbchStream. Only a Playback_GOViewModel instance also listens for tracker punches: it matches
 * each punch to the nearest unscored note and may give away the next note as a double.
 * OnNavigatedTo must set AllNotes before any note can be sent, and OnAppearing or
 * CountdownDoneCommand then starts playback. When the song ends or the user exits, results are
 * built, a GO workout is uploaded, and the app moves to the end screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services;
using Galnovik.Services.Content;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.HeadUnit.Data;
using Galnovik.XamarinForms;
using Galnovik.XamarinForms.Themes;
using Plugin.SimpleAudioPlayer;
using Prism.Navigation;
using ReactiveUI;
using Xamarin.Essentials;
using Xamarin.Forms;
using velreza.Analytics;
using Serilog;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive;
using Galnovik;
using velreza.Infrastructure;
using Galnovik.Services.User;
using Galnovik.Services.Gameplay;

namespace velreza.ViewModels
{
    public class Playback_ThumboxerViewModel : Playback_Base
    {
        IDisposable goIndicationSubscription;
        IDisposable goDataSubscription;
        IDisposable nextNoteSubscription;
        /// <summary>
        /// Integer division gives 1000 / 30 = 33 ms, so the clock ticks about 30.3 times a second.
        /// fps is a const, so reading it on the line above is fine.
        /// </summary>
        protected static readonly TimeSpan frameTime = TimeSpan.FromMilliseconds(1000 / fps);
        const int fps = 30;
        /// <summary>
        /// Index into AllNotes of the next note to send. StartGameplay resets it, and only
        /// GetNextNote moves it, while holding nextNoteLock.
        /// </summary>
        int nextNoteIndex;
        /// <summary>
        /// A tick that arrives while another tick still holds this lock is skipped, not queued.
        /// </summary>
        readonly object nextNoteLock = new object();

        /// <summary>
        /// Split 62.5% / 37.5% into the default windows before and after a note: 800 gives 500 ms
        /// early and 300 ms late.
        /// </summary>
        public static new int PUNCH_DETECT_LEEWAY = 800;
        /// <summary>
        /// A punch at most this many ms after the last accepted punch is only logged as a double.
        /// lastValidPunchTime holds the device time of that accepted punch.
        /// </summary>
        const uint validPunchInterval = 10;
        uint lastValidPunchTime;

        IList<Note> allNotes;
        public IList<Note> AllNotes
        {
            get => allNotes;
            set => this.RaiseAndSetIfChanged(ref allNotes, value);
        }

        /// <summary>
        /// Notes already hit by a GO punch. Matching skips them, so each note scores at most once.
        /// </summary>
        List<Note> scoredNotes;

        bool playing;
        public bool Playing
        {
            get => playing;
            set => this.RaiseAndSetIfChanged(ref playing, value);
        }

        readonly ObservableAsPropertyHelper<bool> isPaused;
        public bool IsPaused => isPaused.Value;

        IList<Note> displayedNotes;
        public IList<Note> DisplayedNotes
        {
            get => displayedNotes;
            set => this.RaiseAndSetIfChanged(ref displayedNotes, value);
        }

        ICommand startCountdownCommand;
        public ICommand StartCountdownCommand
        {
            get => startCountdownCommand;
            set => this.RaiseAndSetIfChanged(ref startCountdownCommand, value);
        }
        string songName;
        public string SongName
        {
            get => songName;
            set => this.RaiseAndSetIfChanged(ref songName, value);
        }
        string artist;
        public string Artist
        {
            get => artist;
            set => this.RaiseAndSetIfChanged(ref artist, value);
        }
        string albumArtSource;
        public string AlbumArtSource
        {
            get => albumArtSource;
            set => this.RaiseAndSetIfChanged(ref albumArtSource, value);
        }

        Color difficultyColor;
        public Color DifficultyColor
        {
            get => difficultyColor;
            set => this.RaiseAndSetIfChanged(ref difficultyColor, value);
        }

        string difficulty;
        public string Difficulty
        {
            get => difficulty;
            set => this.RaiseAndSetIfChanged(ref difficulty, value);
        }
        string songLength;
        public string SongLength
        {
            get => songLength;
            set => this.RaiseAndSetIfChanged(ref songLength, value);
        }
        float volumeSlider;
        public float VolumeSlider
        {
            get => volumeSlider;
            set => this.RaiseAndSetIfChanged(ref volumeSlider, value);
        }
        bool useOnMomentStop;
        public bool UseOnMomentStop
        {
            get => useOnMomentStop;
            set => this.RaiseAndSetIfChanged(ref useOnMomentStop, value);
        }

        readonly ObservableAsPropertyHelper<uint> currentDeviceTimeMS;
        public uint CurrentDeviceTimeMS => currentDeviceTimeMS.Value;

        readonly ObservableAsPropertyHelper<double> songProgress;
        public double SongProgress => songProgress.Value;
        ushort laneTimeLength;
        /// <summary>
        /// Set once in the constructor from the song's difficulty. GetNextNote uses twice this
        /// value as its look-ahead.
        /// </summary>
        public ushort LaneTimeLegth => laneTimeLength;

        readonly IObservable<long> frameClock;
        readonly IObservable<uint> frameClockTime;
        protected readonly ObservableAsPropertyHelper<string> timeElapsed;
        protected readonly ObservableAsPropertyHelper<string> timeRemaining;
        public string TimeElapsed => timeElapsed?.Value;
        public string TimeRemaining => timeRemaining?.Value;

        /// <summary>
        /// One note source shared by the six pad streams. It is the Subject that GetNextNote
        /// returns, so each pad sees only its own share of the same notes.
        /// </summary>
        readonly IObservable<Note> trackNoteStream;
        public IObservable<Note> Pad0NoteStream { get; }
        public IObservable<Note> Pad1NoteStream { get; }
        public IObservable<Note> Pad2NoteStream { get; }
        public IObservable<Note> Pad3NoteStream { get; }
        public IObservable<Note> Pad4NoteStream { get; }
        public IObservable<Note> Pad5NoteStream { get; }


        /// <summary>
        /// Created for every instance, but only the GO punch handlers publish to it. It carries the
        /// pad each punch was matched to, and whether it hit.
        /// </summary>
        Subject<Note> goNoteStream;
        public IObservable<Note> GONoteStream => goNoteStream;

        /// <summary>
        /// The pads push their notes in through the observer side. The constructor forwards them to
        /// noteStream for scoring.
        /// </summary>
        readonly Subject<Note> thumbchStream = new Subject<Note>();
        public IObserver<Note> ThumbchStream => thumbchStream;

        /// <summary>
        /// A user preference overrides the default. With a leeway of 800, the defaults are 500 ms
        /// before a note and 300 ms after it.
        /// </summary>
        public static int PRE_PUNCH_ALLOWANCE => userService.Preferences.PRE_PUNCH_ALLOWANCE ?? (int)(PUNCH_DETECT_LEEWAY * .625);
        public static int POST_PUNCH_ALLOWANCE => userService.Preferences.POST_PUNCH_ALLOWANCE ?? (int)(PUNCH_DETECT_LEEWAY * .375);

        /// <summary>
        /// NetworkAccess of None or Local counts as offline. If the song is playing, it is paused,
        /// InternetLost runs, and false is returned. The songProgress pipeline calls this on each
        /// of its ticks, so connectivity is polled all game long.
        /// </summary>
        private bool CheckInternet()
        {
            if (Connectivity.NetworkAccess == NetworkAccess.None || Connectivity.NetworkAccess == NetworkAccess.Local)
            {
                if (!IsPaused)
                    Pause();
                InternetLost();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Screen name passed to every analytics call, so GO and plain sessions report apart.
        /// </summary>
        private string ScreenName => this switch
        {
            Playback_GOViewModel p => "Playback_GO",
            _ => "Playback_Thumboxer"
        };

        IDisposable appSleepSubscription;

        /// <summary>
        /// Hit window is [canon − PRE, canon + POST], both ends inclusive. With defaults and canon
        /// 10000: 9500 and 10300 hit, but 9499 and 10301 miss.
        /// </summary>
        public static bool IsHit(int punchedTime, int canonTime) => canonTime - PRE_PUNCH_ALLOWANCE <= punchedTime && !(punchedTime > canonTime + POST_PUNCH_ALLOWANCE);

        const int thumboxerForceConstant = 400;

        public ICommand ResetLane0 { get; set; }
        public ICommand ResetLane1 { get; set; }
        public ICommand ResetLane2 { get; set; }
        public ICommand ResetLane3 { get; set; }
        public ICommand ResetLane4 { get; set; }
        public ICommand ResetLane5 { get; set; }

        public ReactiveCommand<Unit, Unit> CountdownDoneCommand { get; set; }
        public ReactiveCommand<Unit, Unit> Pad0Command { get; set; }
        public ReactiveCommand<Unit, Unit> PauseButtonCommand { get; set; }
        public ReactiveCommand<Unit, Unit> VolumeSliderDraggedCommand { get; private set; }
        int flashWhite;
        public int FlashWhite
        {
            get => flashWhite;
            set => this.RaiseAndSetIfChanged(ref flashWhite, value);
        }

        public Playback_ThumboxerViewModel(INavigationService navigationService, IUserService userService, IBluetoothService headUnitService, IContentService contentService, IVolumeService volumeService) : base(navigationService, userService, headUnitService, contentService, volumeService)
        {
            ExitCommand = ReactiveCommand.Create(Exit);
            PauseButtonCommand = ReactiveCommand.Create(Pause);
            CountdownDoneCommand = ReactiveCommand.Create(StartGameplay);
            VolumeSliderDraggedCommand = ReactiveCommand.Create(VolumeSliderDragged);

            scoredNotes = new List<Note>();
            // A missing song falls back to EASY for lane time, and likewise for the difficulty
            // labels below.
            laneTimeLength = HeadUnitValues.LaneTimeFromDifficulty(ContentSelection.CurrentSong?.Difficulty ?? DifficultyId.EASY);

            // The screen is paused whenever the song is not playing, before the start included.
            isPaused = this.WhenAnyValue(x => x.Playing).Select(x => !x).ToProperty(this, nameof(IsPaused));

            // Ticks about 30 times a second, and only while Playing. The time is the audio position
            // in ms less the user's audio delay.
            frameClock = Observable.Interval(frameTime, RxApp.TaskpoolScheduler).Where(x => Playing);
            // Math.Max clamps before the uint cast. At a position of 0.1 s with a 150 ms delay,
            // 100 − 150 = −50 becomes 0, not a huge wrapped value.
            frameClockTime = frameClock.Select(_ => (uint)Math.Max(0d, CrossSimpleAudioPlayer.Current.CurrentPosition * 1000 - userService.Preferences.AudioDelay));
            // Published on the main thread, so the GO punch handlers below read the last value set
            // by the UI scheduler.
            currentDeviceTimeMS = frameClockTime.ToProperty(this, nameof(CurrentDeviceTimeMS), scheduler: RxApp.MainThreadScheduler);

            // Progress only advances while playing and online; a tick while offline pauses.
            songProgress = interval
                .Where(x => !IsPaused)
                .Where(x => CheckInternet())
                .Select(_ => CrossSimpleAudioPlayer.Current.CurrentPosition.Div(CrossSimpleAudioPlayer.Current.Duration))
                .ToProperty(this, nameof(SongProgress));
            // Unlike songProgress, the time labels are not filtered by pause or connectivity.
            timeElapsed = interval
                .Select(_ => TimeDisplay.SecondsToClockString(CrossSimpleAudioPlayer.Current.CurrentPosition))
                .ToProperty(this, nameof(TimeElapsed));
            timeRemaining = interval
                .Select(_ => TimeDisplay.SecondsToClockString(CrossSimpleAudioPlayer.Current.Duration - CrossSimpleAudioPlayer.Current.CurrentPosition))
                .ToProperty(this, nameof(TimeRemaining));

            // Notes are sent up to two lane lengths ahead of their time, then split per pad.
            trackNoteStream = GetNextNote(frameClockTime).Where(x => x != null);
            // Each pad stream keeps only its own pad's notes and moves delivery to the main thread
            // for the views.
            Pad0NoteStream = trackNoteStream.Where(x => x.Pad == Pad.Zero).ObserveOn(RxApp.MainThreadScheduler);
            Pad1NoteStream = trackNoteStream.Where(x => x.Pad == Pad.One).ObserveOn(RxApp.MainThreadScheduler);
            Pad2NoteStream = trackNoteStream.Where(x => x.Pad == Pad.Two).ObserveOn(RxApp.MainThreadScheduler);
            Pad3NoteStream = trackNoteStream.Where(x => x.Pad == Pad.Three).ObserveOn(RxApp.MainThreadScheduler);
            Pad4NoteStream = trackNoteStream.Where(x => x.Pad == Pad.Four).ObserveOn(RxApp.MainThreadScheduler);
            Pad5NoteStream = trackNoteStream.Where(x => x.Pad == Pad.Five).ObserveOn(RxApp.MainThreadScheduler);

            // The pads report every tap, relayed GO punch and missed note here; these are the
            // notes that are scored.
            thumbchStream.Subscribe(noteStream);

            goNoteStream = new Subject<Note>();
            // Only the GO screen takes punches from the trackers. Each punch is matched to the
            // nearest unscored note and sent to the pads, which show it and report it back.
            if (this is Playback_GOViewModel)
            {
                // Runs once per punch from the GO trackers.
                goIndicationSubscription = headUnitService.GOTransport.NoteStream.Subscribe(punch =>
                {
                    // A punch within validPunchInterval ms of the last accepted one is a double and
                    // is only logged.
                    if (CurrentDeviceTimeMS <= lastValidPunchTime + validPunchInterval)
                    {
                        PunchData.Add(new Note((ushort)PunchCount, CurrentDeviceTimeMS, Pad.None, false, 0, true, null, true, false, true, punch));
                        return;
                    }
                    lastValidPunchTime = CurrentDeviceTimeMS;

                    // Pad.Zero and a miss stay in place when no note can be matched, for example
                    // when every nearby note is already scored.
                    var canonPunch = Pad.Zero;
                    bool isHit = false;
                    int punchTimingDelta = int.MaxValue;
                    Note matchedPunch = null;
                    Note followingDouble = null;
                    int matchedIndex = 0;
                    // AllNotes is in time order, so the search stops once the distance grows.
                    foreach (var note in AllNotes)
                    {
                        // Distance from this punch to the note, in ms, in either direction.
                        int deltaTime = Math.Abs((int)(CurrentDeviceTimeMS - note.TimeMS));
                        // When a note is no nearer than the best match so far, the search stops.
                        // matchedIndex then points at that note, which becomes the candidate
                        // double. Notes at 1000, 1400, 2000 with a punch at 1100: 1000 matches
                        // (delta 100), 1400 gives 300 ≥ 100 and stops, so matchedIndex = 1. A note
                        // at the same time as the match gives delta 0 and is also the candidate.
                        if (deltaTime >= punchTimingDelta)
                            break;

                        if (!scoredNotes.Contains(note))
                        {
                            punchTimingDelta = deltaTime;
                            matchedPunch = note;
                        }
                        // Counts every note passed, scored ones too. If the loop never breaks, it
                        // ends at AllNotes.Count, and the bounds check below leaves no double.
                        matchedIndex++;
                    }
                    if (matchedPunch != null)
                    {
                        canonPunch = matchedPunch.Pad;
                        // A hit needs both the timing window and the right hand for the pad.
                        isHit = IsHit((int)CurrentDeviceTimeMS, (int)matchedPunch.TimeMS) && IsCorrectPad(punch.Chirality, canonPunch);
                        // The next note is given away as a double when it is close enough and
                        // thrown by the same hand.
                        if (AllNotes.Count > matchedIndex)
                        {
                            var nextNote = AllNotes[matchedIndex];
                            // Example: match at 1000 and next note at 1400, with a
                            // GiveawayGoDoubles preference of 500 and the same Hand value. 400 <
                            // 500, so the next note is a double.
                            if ((nextNote.TimeMS - matchedPunch.TimeMS) < userService.Preferences.GiveawayGoDoubles &&
                                Hand(nextNote.Pad) == Hand(matchedPunch.Pad))
                                followingDouble = nextNote;
                        }
                    }
                    // A miss leaves the note unscored, so a later punch can still claim it.
                    if (isHit)
                    {
                        scoredNotes.Add(matchedPunch);
                        if (followingDouble != null)
                            scoredNotes.Add(followingDouble);
                    }

                    // Every accepted punch is sent to the pads, hit or miss.
                    goNoteStream.OnNext(new Note((ushort)PunchCount, CurrentDeviceTimeMS, canonPunch, isHit, 0, true, null, true, false, false, punch));
                    if (followingDouble != null && isHit)
                    {
                        // The double is sent to its own pad at its own time, as a hit.
                        Task.Delay(Math.Max(0, (int)(followingDouble.TimeMS - CurrentDeviceTimeMS))).ContinueWith(t =>
                        {
                            goNoteStream.OnNext(new Note((ushort)PunchCount, followingDouble.TimeMS, followingDouble.Pad, true, 0, true, null, true, false, false, null, true));
                            // Also records the double in noteDataStream, carrying the triggering
                            // punch's speed.
                            noteDataStream.OnNext(new Note((ushort)PunchCount, followingDouble.TimeMS, Pad.Zero, false, 0, true, punch.Speed, true, true, false, null));
                        });
                    }
                });
                // Update packets carry the punch speed.
                goDataSubscription = headUnitService.GOTransport.NoteUpdateStream.Subscribe(punch =>
                {
                    // Each update packet becomes a speed record stamped with the current device
                    // time.
                    noteDataStream.OnNext(new Note((ushort)PunchCount, CurrentDeviceTimeMS, Pad.None, false, 0, true, punch.Speed, true, true, false, punch));
                });
            }

            SongName = ContentSelection.CurrentSong?.Track.Name;
            Artist = ContentSelection.CurrentSong?.Track.Artist;
            AlbumArtSource = ContentSelection.CurrentSong?.Track.ImageURL;
            Difficulty = ContentSelection.WordFromDifficulty(ContentSelection.CurrentSong?.Difficulty ?? DifficultyId.EASY, ContentSelection.CurrentSong?.Track?.WorkoutType ?? ContentTypes.WorkoutTypes.Thumboxer, true);
            DifficultyColor = DarkTheme.ColorFromDifficulty(ContentSelection.CurrentSong?.Difficulty ?? DifficultyId.EASY);
        }

        /// <summary>
        /// async void, so callers cannot await it. A missing "track" parameter throws, and the
        /// screen cannot play without it.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            if (!parameters.ContainsKey("track"))
                throw new ArgumentException("Thumboxer cannot play without a track");

            // Until this is set, GetNextNote returns early on every tick.
            AllNotes = (IList<Note>)parameters["track"];
            SongLength = parameters.ContainsKey("trackLength") ? (string)parameters["trackLength"] : "0:00";
            var notes = await ContentSelection.CurrentSong?.Track.GetNotes(userService.Preferences.SouthpawMode, ContentSelection.CurrentSong?.Difficulty ?? DifficultyId.EASY);
            // The note count used for results and analytics. The flag counts hits the GO way when
            // this is a GO screen, and it is 0 when no notes load.
            SongNoteCount = notes == null ? 0 : notes.HitCount(this is Playback_GOViewModel);

            appSleepSubscription = App.Asleep.Subscribe(OnSleep);

            volumeService.ButtonClicked += VolumeButton;
            // The slider works on a 0–100 scale, so system volume is multiplied by 100.
            this.VolumeSlider = volumeService.SystemVolume * 100;
            Interupt += PausePlayback;
        }

        /// <summary>
        /// Undoes what OnNavigatedTo and the constructor set up. appSleepSubscription has no null
        /// check, so OnNavigatedTo must have run first.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);

            appSleepSubscription.Dispose();
            songProgress?.Dispose();
            timeElapsed?.Dispose();
            timeRemaining?.Dispose();
            currentDeviceTimeMS?.Dispose();
            goIndicationSubscription?.Dispose();
            goDataSubscription?.Dispose();
            // Stops the clock subscription that feeds notes to the pads. Its completion also
            // disposes the note Subject.
            nextNoteSubscription?.Dispose();

            volumeService.ButtonClicked -= VolumeButton;
            Interupt -= PausePlayback;
        }

        /// <summary>
        /// Interupt can only pause. Pause toggles, so the IsPaused check keeps an interrupt from
        /// resuming playback.
        /// </summary>
        void PausePlayback(object sender, EventArgs args)
        {
            if (!IsPaused)
                this.Pause();
        }

        /// <summary>
        /// Pauses or resumes the audio directly, without changing Playing. Every lane that has a
        /// reset command is reset, so notes in flight are cleared after sleep and again on wake.
        /// </summary>
        void OnSleep(bool aSleep)
        {
            if (aSleep)
                CrossSimpleAudioPlayer.Current?.Pause();
            else
                CrossSimpleAudioPlayer.Current?.Play();

            ResetLane0?.Execute(null);
            ResetLane1?.Execute(null);
            ResetLane2?.Execute(null);
            ResetLane3?.Execute(null);
            ResetLane4?.Execute(null);
            ResetLane5?.Execute(null);
        }

        /// <summary>
        /// With CountIn on, the countdown command runs; CountdownDoneCommand also leads to
        /// StartGameplay. Otherwise gameplay starts at once.
        /// </summary>
        public override void OnAppearing()
        {
            if (userService.Preferences.CountIn)
                StartCountdownCommand?.Execute(null);
            else
                StartGameplay();
        }

        /// <summary>
        /// Setting Playing to true is what lets the frame clock tick, and so lets notes flow and
        /// IsPaused turn false.
        /// </summary>
        void StartGameplay()
        {
            this.nextNoteIndex = 0;

            // Hooked here and removed in OnSongEnded, so one song end is handled only once.
            CrossSimpleAudioPlayer.Current.PlaybackEnded += OnSongEnded;
            CrossSimpleAudioPlayer.Current.Play();

            this.Playing = true;

            AnalyticsClient.ContentStarted(ScreenName, ContentSelection.CurrentSong);

        }

        /// <summary>
        /// The larger of the saved offset and the live position, in whole seconds. After Exit at
        /// 95.6 s, AudioOffset is 95600, which gives 95 even if the player has reset its position.
        /// </summary>
        int PlaytimeSeconds => Math.Max((int)(AudioOffset / 1000), (int)CrossSimpleAudioPlayer.Current.CurrentPosition);
        /// <summary>
        /// A null sender means Exit called this, which has already saved the stop position. A real
        /// player event sets the offset to the full duration: a Duration of 183.7 is cast to 183
        /// first, giving 183000.
        /// </summary>
        async void OnSongEnded(object sender, EventArgs e)
        {
            if (sender != null)
                AudioOffset = (uint)CrossSimpleAudioPlayer.Current.Duration * 1000;

            CrossSimpleAudioPlayer.Current.PlaybackEnded -= OnSongEnded;

            float progress = 0;
            try
            {
                // Any exception here, such as no current song, leaves progress at 0.
                progress = (float)PlaytimeSeconds / (float)(ContentSelection.CurrentSong.Track.LengthSeconds);
            }
            catch { }

            AnalyticsClient.ContentCompleted(ScreenName, ContentSelection.CurrentSong, PlaytimeSeconds,
            null, null, progress, FinalScore, BestStreak, SongNoteCount, null);

            var results = new SessionResult()
            {
                Score = FinalScore,
                AverageForceRating = 1.0f,
                BestStreak = BestStreak,
                CurrentStreak = CurrentStreak,
                SongNoteCount = SongNoteCount,
                Velocity = AverageVelocity,
                PunchCount = this.PunchCount,
                PlaytimeSeconds = PlaytimeSeconds,
                Difficulty = ContentSelection.CurrentSong?.Difficulty ?? DifficultyId.EASY,
            };
            // Stored before the GO branch, so non-GO screens also pass results to the end screen.
            PlaybackService.currentResult = results;

            if (this is Playback_GOViewModel)
            {
                // Estimate calories
                int? caloriesBurned = null;
                var profile = await userService.WorkoutHistory.GetProfile();
                var weightKG = profile.userInfo.weightKg;
                if (weightKG != null)
                {
                    var met = 4.2f; // Assumption: Amateur/sport-conscious boxers
                    var difficulty = ContentSelection.CurrentSong?.Difficulty ?? DifficultyId.EASY;
                    if (difficulty == DifficultyId.INTERMEDIATE)
                        met = 5.3f; // Semi-pro/very active boxers
                    else if (difficulty == DifficultyId.ELITE)
                        met = 6.2f; // Pro/competitor-level boxers

                    // Total kcal = kg × hours × MET. For 70 kg, 1800 s and INTERMEDIATE: 70 × 0.5
                    // × 5.3 ≈ 185.5, which rounds to 186. It stays null when the profile has no
                    // weight.
                    var caloriesBurnedPerSecond = weightKG * PlaytimeSeconds / 3600 * met;
                    caloriesBurned = (int)Math.Round((decimal)caloriesBurnedPerSecond);
                }


                var request = new AddQuickplayWorkoutRequest
                {
                    completedAt = DateTime.UtcNow.ToString("o"),
                    playTimeSeconds = this.PlaytimeSeconds,
                    punchesThrown = this.TotalPunchesThrown,
                    score = this.FinalScore,
                    maxCombo = this.BestStreak,
                    deviceId = headUnitService.HeadUnitTransport.LastConnectedSerialNumber.GetValueOrDefault().ToString(),
                    punchesHit = this.PunchCount,
                    velocity = this.AverageVelocity / 2.237f,
                    difficulty = ContentSelection.CurrentSong?.Difficulty ?? DifficultyId.EASY,
                    punchData = PunchData,
                    deviceType = DeviceType.SENSORBOXER.ToString(),
                    caloriesBurned = caloriesBurned
                };
                var uploadResponse = await userService.WorkoutHistory.SaveQuickplayWorkout(ContentSelection.CurrentSong?.Track?.Id, request);

                // Round progress is added only when the upload returned a response to take the
                // workout id from.
                if (PlaybackService.currentRound != null && uploadResponse != null)
                {
                    await PlaybackService.currentRound.AddProgress(uploadResponse.workoutId, userService.WorkoutHistory);
                    if (PlaybackService.currentRound.JustCompleted)
                        AnalyticsClient.FinishRound(PlaybackService.currentRound, userService.Preferences.LastDifficulty);
                }
                PlaybackService.currentResult = results;
                PlaybackService.currentResult.PersonalBest = uploadResponse?.isPersonalBest ?? false;
                // Without an upload response there is no personal best, no social images and an id
                // of −1; the match update below sends the same −1.
                PlaybackService.currentResult.ResultId = uploadResponse?.workoutId ?? -1;
                PlaybackService.currentResult.SocialImages = uploadResponse?.socialImages;

                if (PlaybackService.currentMatch != null)
                {
                    PlaybackService.currentMatch = await userService.WorkoutHistory.UpdateMatch(
                        new Galnovik.Services.User.UpdateMatchRequest
                        {
                            id = PlaybackService.currentMatch.id,
                            status = "COMPLETED",
                            workoutId = uploadResponse?.workoutId ?? -1
                        });
                }

                // Counts as completed only past half the track length; for a 200 s track that
                // means more than 100 s.
                if (this.PlaytimeSeconds > ContentSelection.CurrentSong.Track.LengthSeconds / 2f)
                    PlaybackService.completedContentThisSession = true;
            }


            await NavigateAsync("EndScreen", null, false, 5000);
        }

        /// <summary>
        /// Saves the position before Stop, because after Stop PlaytimeSeconds could only read the
        /// player's live position. The null sender then keeps OnSongEnded from overwriting the
        /// offset with the full duration.
        /// </summary>
        void Exit()
        {
            AudioOffset = (uint)(CrossSimpleAudioPlayer.Current.CurrentPosition * 1000);
            CrossSimpleAudioPlayer.Current.Stop();
            OnSongEnded(null, null);
        }

        /// <summary>
        /// Toggles between playing and paused. Analytics are logged first, with the state as it was
        /// before the toggle.
        /// </summary>
        void Pause()
        {
            AnalyticsClient.ContentPaused(ScreenName,
                ContentSelection.CurrentSong,
                PlaytimeSeconds,
                PunchCount,
                SongProgress,
                Playing
            );

            // While offline, a paused song cannot resume. CheckInternet only calls Pause when not
            // paused, and this line only calls CheckInternet when paused, so the two never
            // recurse.
            if (IsPaused && !CheckInternet()) return;

            if (Playing)
            {
                this.Playing = false;
                AudioOffset = (uint)(CrossSimpleAudioPlayer.Current.CurrentPosition * 1000);
                CrossSimpleAudioPlayer.Current.Pause();
            }
            else
            {
                this.Playing = true;
                CrossSimpleAudioPlayer.Current.Play();
            }

            // The overlay shows exactly when playback is stopped.
            OverlayUp = !Playing;
        }

        public string ProgressBackground => Device.RuntimePlatform == "iOS" ? DarkTheme.GetColorByName("NeutralsGray4") : "Transparent";

        /// <summary>
        /// On each clock tick, first skips notes whose time has already passed; those are never
        /// sent. If the next note is due within two lane lengths, or time has moved backward past
        /// earlier notes, the index steps back until the previous note is inside the window. At
        /// most one note is then sent per tick. With a lane of 1500 and time 10000, the window ends
        /// at 13000: notes at 9800, 12900 and 13100 skip 9800 and send 12900, and 13100 waits.
        /// Notes closer together than one tick reach the pads a tick apart.
        /// </summary>
        IObservable<Note> GetNextNote(IObservable<uint> observable)
        {
            var processor = new Subject<Note>();

            nextNoteSubscription = observable.Subscribe(time =>
            {
                if (!Monitor.TryEnter(nextNoteLock)) return;

                try
                {
                    if (AllNotes == null || nextNoteIndex >= AllNotes.Count) return;

                    while (nextNoteIndex < AllNotes.Count && AllNotes[nextNoteIndex].TimeMS < time) nextNoteIndex++;
                    if (nextNoteIndex >= AllNotes.Count) return;

                    long startPlay = time + laneTimeLength * 2;
                    if (AllNotes[nextNoteIndex].TimeMS <= startPlay || (nextNoteIndex != 0 && AllNotes[nextNoteIndex - 1].TimeMS > startPlay))
                    {
                        while (nextNoteIndex != 0 && AllNotes[nextNoteIndex - 1].TimeMS > startPlay) nextNoteIndex--;
                        if (AllNotes[nextNoteIndex].TimeMS <= startPlay)
                            processor.OnNext(AllNotes[nextNoteIndex++]);
                    }
                }
                finally
                {
                    Monitor.Exit(nextNoteLock);
                }
            },
            () => processor.Dispose());

            return processor;
        }


        /// <summary>
        /// On iOS the new value comes from the event args, which must be VolumeChangedArgs. Other
        /// platforms read the system volume again. Both are scaled to 0–100.
        /// </summary>
        void VolumeButton(object sender, EventArgs args)
        {
            if (Device.RuntimePlatform == "iOS")
                this.VolumeSlider = ((VolumeChangedArgs)args).newValue * 100;
            else
                this.VolumeSlider = volumeService.SystemVolume * 100;
        }

        /// <summary>
        /// The reverse of the slider scaling: 75 sets a system volume of 0.75.
        /// </summary>
        void VolumeSliderDragged()
        {
            volumeService.SystemVolume = volumeSlider / 100;
        }

        /// <summary>
        /// A left hand ('L') fits the left pads and 'R' fits the right pads. Jab pads take either
        /// hand. Any other pad, including BothFace, never counts as a hit here.
        /// </summary>
        public static bool IsCorrectPad(char chirality, Pad pad)
        {
            switch (pad)
            {
                case Pad.LeftCenter:
                case Pad.LeftSweet:
                    return chirality == 'L';
                case Pad.RightCenter:
                case Pad.RightSweet:
                    return chirality == 'R';
                case Pad.LeftJab:
                case Pad.RightJab:
                    return (chirality == 'L' || chirality == 'R');
                default:
                    return false;
            }
        }

        /// <summary>
        /// Hand side of a pad for spotting doubles: −1 left, 1 right, 2 both. Jabs and all other
        /// pads give 0, so a jab followed by a jab counts as the same hand.
        /// </summary>
        int Hand(Pad pad)
        {
            switch (pad)
            {
                case Pad.LeftCenter:
                case Pad.LeftSweet:
                    return -1;
                case Pad.RightCenter:
                case Pad.RightSweet:
                    return 1;
                case Pad.BothFace:
                    return 2;
                default:
                    return 0;
            }
        }

    }
}
