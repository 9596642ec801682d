/*
 * Turns live punch notes from the connected head unit into running gameplay statistics for a
 * playback screen. StartGame asks the Bluetooth transport to start a punch track and, on success,
 * subscribes noteStream to the returned notes. Each note then passes through Rx Scan pipelines
 * that feed ObservableAsPropertyHelper-backed properties such as punch counts, force, streaks and
 * score. Derived averages recompute from those properties through WhenAnyValue, and FinalScore
 * adds a velocity- or force-based bonus to the accumulated score. Volume service notifications
 * reach subclasses through the Interupt event.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Galnovik;
using Galnovik.Services;
using Galnovik.Services.Content;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.HeadUnit.Data;
using Galnovik.Services.User;
using velreza.Infrastructure;
using Prism.Navigation;
using ReactiveUI;
using Serilog;

namespace velreza.ViewModels
{
    public class Playback_Base : TopBarViewModelBase
    {
        /// <summary>
        /// Raised by OnInterupt, with null event args, each time the volume service calls the
        /// observer registered in the constructor.
        /// </summary>
        protected EventHandler Interupt;
        /// <summary>
        /// Added to each note's TimeMS before it is compared with latestSeekTime, in both
        /// SetSeekTime and GoodHit; it stays zero unless a subclass sets it.
        /// </summary>
        protected uint AudioOffset;

        /// <summary>
        /// Static, so each constructor call overwrites it and all instances share the most recently
        /// injected user service, which ShowCountdown reads.
        /// </summary>
        protected static IUserService userService;
        protected readonly IVolumeService volumeService;
        protected readonly IBluetoothService headUnitService;
        protected readonly IContentService contentService;

        protected IDisposable notesSubscription;
        /// <summary>
        /// Highest offset note time recorded by SetSeekTime; a note whose offset time is below it
        /// cannot count as a good hit.
        /// </summary>
        protected double latestSeekTime;

        protected int songNoteCount;

        protected readonly Subject<Note> noteStream = new Subject<Note>();
        protected readonly Subject<Note> noteDataStream = new Subject<Note>();
        /// <summary>
        /// Notes from both noteStream and noteDataStream are appended here through Do side effects
        /// in the totalPunchesThrown and totalVelocity pipelines.
        /// </summary>
        protected List<Note> PunchData = new List<Note>();

        protected IObservable<long> interval;
        protected readonly ObservableAsPropertyHelper<int> totalPunchesThrown;
        protected readonly IObservable<Note> goodHitNoteStream;
        protected readonly ObservableAsPropertyHelper<int> punchCount;
        protected readonly ObservableAsPropertyHelper<int> totalForce;
        protected readonly ObservableAsPropertyHelper<float> totalVelocity;
        protected readonly ObservableAsPropertyHelper<int> currentStreak;
        protected readonly ObservableAsPropertyHelper<int> bestStreak;
        protected readonly ObservableAsPropertyHelper<float> averageForceRating;
        protected readonly ObservableAsPropertyHelper<float> averageVelocity;
        protected readonly ObservableAsPropertyHelper<string> averageVelocityString;
        protected readonly ObservableAsPropertyHelper<int> score;

        protected bool overlayUp;

        public Playback_Base(INavigationService navigationService,
                                IUserService userService,
                                IBluetoothService headUnitService,
                                IContentService contentService,
                                IVolumeService volumeService) : base(navigationService)
        {
            Playback_Base.userService = userService;
            this.volumeService = volumeService;
            this.headUnitService = headUnitService;
            this.contentService = contentService;
            PlaybackService.TappedPastResultType = string.Empty;

            interval = Observable.Interval(TimeSpan.FromMilliseconds(1000));

            this.totalPunchesThrown = this.noteStream
                .Do(x => this.PunchData.Add(x))
                .Do(x => this.SetSeekTime(x))
                .Scan(0, (total, next) =>
                {
                    // Only notes with DidPunch raise the count. Every note is still added to
                    // PunchData and passed to SetSeekTime before this step.
                    if (next.DidPunch)
                        return total += 1;
                    return total;
                }).ToProperty(this, nameof(this.TotalPunchesThrown));

            this.goodHitNoteStream = this.noteStream.Where(x => this.GoodHit(x)).Select(x => x);

            // Counts good hits whether or not DidPunch is set.
            this.punchCount = this.goodHitNoteStream
                .Scan(0, (total, next) => total += 1)
                .ToProperty(this, nameof(this.PunchCount));

            this.totalForce = this.goodHitNoteStream
                .Scan(0, (total, next) => total + next.Force)
                .ToProperty(this, nameof(this.TotalForce));

            // A null Velocity adds 0, so notes without velocity data leave the total unchanged.
            this.totalVelocity = this.noteDataStream
                .Do(x => this.PunchData.Add(x))
                .Scan(0.0f, (total, next) => total + (next.Velocity ?? 0))
                .ToProperty(this, nameof(this.TotalVelocity));

            this.currentStreak = this.noteStream
                .Scan(0, (total, next) =>
                {
                    // Any note that is not both punched and a good hit resets the streak, so hit,
                    // hit, miss yields 1, 2, 0.
                    if (next.DidPunch && this.GoodHit(next))
                        return total += 1;
                    return 0;
                }).ToProperty(this, nameof(this.CurrentStreak));

            // Emits only when the current streak beats the stored best. Before bestStreak is
            // assigned, the null-conditional falls back to 0.
            this.bestStreak = this.WhenAnyValue(x => x.CurrentStreak)
                .Where(x => x > (this.bestStreak?.Value ?? 0))
                .ToProperty(this, nameof(this.BestStreak));

            // WithLatestFrom recomputes only when TotalForce changes and pairs it with the latest
            // PunchCount. A count of zero gives 0, and a total force of 12 over 4 hits gives 3.0.
            this.averageForceRating = this.WhenAnyValue(x => x.TotalForce)
                .WithLatestFrom(this.WhenAnyValue(x => x.PunchCount), (totalForce, punchCount) => punchCount == 0 ? 0.0f : (float)totalForce / (float)punchCount)
                .ToProperty(this, nameof(this.AverageForceRating));

            // Divides by TotalPunchesThrown, which counts every punch, rather than by the good-hit
            // count.
            this.averageVelocity = this.WhenAnyValue(x => x.TotalVelocity)
                .WithLatestFrom(this.WhenAnyValue(x => x.TotalPunchesThrown), (totalVelocity, punchCount) => punchCount == 0 ? 0.0f : (float)totalVelocity / punchCount)
                .ToProperty(this, nameof(this.AverageVelocity));

            // Formats to one decimal place, so 12.34 becomes "12.3 MPH", with separators that
            // depend on the current culture.
            this.averageVelocityString = this.WhenAnyValue(x => x.AverageVelocity).Select(x => string.Format("{0:n1} MPH", x)).ToProperty(this, nameof(this.AverageVelocityString));

            // Each good hit adds 10 plus the StreakBonus read at that moment; with a streak of 25
            // the bonus is 2, so the hit is worth 12.
            this.score = this.goodHitNoteStream
                .Scan(0, (total, next) => total += (10 + this.StreakBonus()))
                .ToProperty(this, nameof(this.DisplayScore));

            this.volumeService.AddObserver(this.OnInterupt);
        }

        protected virtual void OnInterupt()
        {
            this.Interupt?.Invoke(this, null);
        }

        public Subject<Note> NoteStream => this.noteStream;
        public Subject<Note> NoteDataStream => this.noteDataStream;

        public async Task StartGame(Func<uint> GameplayMS)
        {
            try
            {
                // GameplayMS is handed to the transport as a function, not as a value.
                DeviceResponse<NoteCollection> notes = await this.headUnitService.HeadUnitTransport.StartPunchTrack(GameplayMS);

                if (notes.State != DeviceResponse.States.Success)
                {
                    // A non-success state is treated as a disconnect, and no note subscription is
                    // created.
                    this.OnDeviceDisconnect();
                }
                else
                {
                    // Pushes the device's notes into noteStream, which drives every statistic; the
                    // handle is kept in notesSubscription.
                    this.notesSubscription = notes.Info.Subscribe(this.noteStream);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so the returned task still completes
                // normally.
                Log.Error(e, "Error starting game");
            }
        }

        public bool ShowCountdown
        {
            get
            {
                // True when the user's CountIn preference is on and the current track is not
                // flagged SkipCountdown; a missing song or track counts as not skipped.
                return (Playback_Base.userService.Preferences.CountIn && !(ContentSelection.CurrentSong?.Track?.SkipCountdown == true));
            }

            set
            { 
            }
        }

        /// <summary>
        /// Score from good hits plus the bonus from ForceBonus.
        /// </summary>
        protected int FinalScore => this.score.Value + this.ForceBonus();

        public int SongNoteCount { get => this.songNoteCount; set => this.RaiseAndSetIfChanged(ref this.songNoteCount, value); }

        public int TotalPunchesThrown => this.totalPunchesThrown.Value;

        public int PunchCount => this.punchCount.Value;

        public int TotalForce => this.totalForce.Value;

        public float TotalVelocity => this.totalVelocity.Value;

        public int CurrentStreak => this.currentStreak.Value;

        public int BestStreak => this.bestStreak.Value;

        public float AverageForceRating => this.averageForceRating.Value;

        public float AverageVelocity => this.averageVelocity.Value;

        public string AverageVelocityString => this.averageVelocityString.Value;

        /// <summary>
        /// Formats with group separators, so 12345 becomes "12,345" under an English culture.
        /// </summary>
        public string DisplayScore => this.score.Value.ToString("n0");

        public float MaxForceRating => 5.0f;

        public float MaxVelocity => 40.730267f;

        public bool OverlayUp { get => this.overlayUp; set => this.RaiseAndSetIfChanged(ref this.overlayUp, value); }

        /// <summary>
        /// Tiers by current streak: 0–9 gives 0, 10–19 gives 1, and so on up to 50 or more, which
        /// gives 5.
        /// </summary>
        private int StreakBonus()
        {
            try
            {
                if (this.CurrentStreak < 10)
                    return 0;
                if (this.CurrentStreak < 20)
                    return 1;
                if (this.CurrentStreak < 30)
                    return 2;
                if (this.CurrentStreak < 40)
                    return 3;
                if (this.CurrentStreak < 50)
                    return 4;
                return 5;
            }
            catch
            {
                return 0;
            }
        }

        private int ForceBonus()
        {
            // OfficalStrengthWorkout sessions get no bonus at all.
            if (PlaybackService.gameType == ContentTypes.WorkoutTypes.OfficalStrengthWorkout)
                return 0;

            try
            {
                if (this.GO)
                {
                    // Average velocity times 10, rounded away from zero: 12.25 gives 122.5, which
                    // becomes 123.
                    return (int) Math.Round((this.AverageVelocity * 10), MidpointRounding.AwayFromZero);
                }
                else
                {
                    // Average force rating times 100, rounded away from zero: 3.125 gives 312.5,
                    // which becomes 313.
                    return (int) Math.Round((this.AverageForceRating * 100), MidpointRounding.AwayFromZero);
                }
            }
            catch
            {
                return 0;
            }
        }

        private void SetSeekTime(Note aNote)
        {
            // Only these three game types track a seek time. For any other type latestSeekTime
            // never moves, and GoodHit then depends only on SawGreen.
            if (PlaybackService.gameType != ContentTypes.WorkoutTypes.PathoftheMonkMode
             && PlaybackService.gameType != ContentTypes.WorkoutTypes.StepLBX
             && PlaybackService.gameType != ContentTypes.WorkoutTypes.RhythmLBX)
                return;

            // Runs on the thread pool after about 100 ms and only ever raises latestSeekTime. A
            // note at 5000 ms with zero offset sets it to 5000, after which a note at 4800 ms is
            // no longer a good hit.
            Task.Run(async () =>
            {
                await Task.Delay(100);

                if (aNote.TimeMS + this.AudioOffset > this.latestSeekTime)
                    this.latestSeekTime = aNote.TimeMS + this.AudioOffset;
            });
        }

        /// <summary>
        /// A good hit needs SawGreen and an offset time no earlier than latestSeekTime; a time
        /// equal to latestSeekTime still passes.
        /// </summary>
        private bool GoodHit(Note aNote)
        {
            if (!aNote.SawGreen)
                return false;

            if (aNote.TimeMS + this.AudioOffset < this.latestSeekTime)
                return false;

            return true;
        }
    }
}
