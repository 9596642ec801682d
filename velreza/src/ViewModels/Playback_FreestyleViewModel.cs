/*
 * Runs a timed or open-ended punching session and turns device notes into the base class's note
 * stream. StartCommand sets Started, records the start time and subscribes to one of two device
 * transports chosen by device type. Each tick of the base interval then refreshes the countdown or
 * stopwatch text and the punches-per-minute figure, and pushes an extra note after a five-second
 * pause. Exit stops the ticks, idles the head unit, saves the workout and stores a SessionResult
 * before opening the end screen.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using velreza.Analytics;
using velreza.Infrastructure;
using Galnovik;
using Galnovik.Api.Client;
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
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;
using Rectangle = SkiaSharp.SKRect;
using Point = SkiaSharp.SKPoint;
using Size = SkiaSharp.SKSize;

namespace velreza.ViewModels
{
    public class Playback_FreestyleViewModel : Playback_Base
    {
        /// <summary>
        /// Null until Start runs; the tick handler, the note timestamps and Exit all measure
        /// elapsed time from it.
        /// </summary>
        private DateTime? start;
        private IDisposable appSleepSubscription;
        private IDisposable goIndicationSubscription;
        private IDisposable goUpdateSubscription;
        private float ppm;
        private bool started = false;
        /// <summary>
        /// Set to 1 atomically when Exit begins so overlapping exits (tick, app sleep, END command,
        /// back) run the body once; the catch in Exit resets it to 0.
        /// </summary>
        private int exiting = 0;
        /// <summary>
        /// Zero means stopwatch mode counting up; otherwise the countdown length in seconds, e.g. a
        /// timerValue of 3 gives 180.
        /// </summary>
        private int timerSeconds = 0;
        private readonly ObservableAsPropertyHelper<bool> showStopwatch;
        private NoteCollection results;
        private IDisposable resultsSubscription;
        private readonly ObservableAsPropertyHelper<string> timeElapsed;
        private readonly ObservableAsPropertyHelper<DateTime> breakStreak;

        public static bool OnThisScreen;

        /// <summary>
        /// Exit writes the measured session length into LengthSeconds, and that value feeds the
        /// analytics, the saved request and the SessionResult.
        /// </summary>
        private Content dummyTrack = new Content
        {
            WorkoutType = Galnovik.Services.Content.ContentTypes.WorkoutTypes.Freestyle,
            ImageURL = string.Empty
        };

        private string timer = "00 : 00";
        /// <summary>
        /// Cancelled in Exit, which ends the RunSync loop.
        /// </summary>
        private CancellationTokenSource syncCancellation = new CancellationTokenSource();

        public Playback_FreestyleViewModel(INavigationService navigationService, IUserService userService, IBluetoothService headUnitService, IContentService contentService, IVolumeService volumeService) : base (navigationService, userService, headUnitService, contentService, volumeService)
        {
            StartCommand = ReactiveCommand.CreateFromTask<int>(Start);
            EndCommand = ReactiveCommand.CreateFromTask(Exit);
            // StartWith(true) makes the stopwatch show before any TimerSeconds change; it turns
            // false once Start sets a nonzero countdown.
            showStopwatch = this.WhenAnyValue(x => x.TimerSeconds).Select(x => x == 0).StartWith(true).ToProperty(this, nameof(ShowStopwatch));
            // The property value is always an empty string; the pipeline runs for its Do side
            // effects on each tick after Started is true, and disposing it in Exit stops them.
            timeElapsed = this.interval
                .Where(_ => Started)
                .Do(async (_) =>
                {
                    if (start != null)
                    {
                        var time = (float)(DateTime.Now - start.Value).TotalSeconds;
                        // With TimerSeconds at zero the elapsed time counts up; otherwise the
                        // remaining time counts down.
                        if (TimerSeconds == 0)
                        {
                            Timer = TimeDisplay.SecondsToClockString((int)time).Replace(":", " : ");
                        }
                        else
                        {
                            // Whole seconds are truncated, e.g. TimerSeconds 180 and 45.7 s
                            // elapsed gives 135 seconds shown.
                            Timer = TimeDisplay.SecondsToClockString(TimerSeconds - (int)time).Replace(":", " : ");
                            // Fires on every tick at or past zero, but the guard in Exit makes
                            // later calls return at once. The async Do lambda is not awaited by
                            // the pipeline, so failures are caught and logged here.
                            if (TimerSeconds - (int)time <= 0)
                            {
                                try
                                {
                                    await Exit();
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(ex, "Freestyle session could not be ended");
                                }
                            }
                        }

                        // Converts to minutes for the rate: 30 punches after 45 s is 0.75 min,
                        // giving 40. The zero check avoids dividing by zero on a tick right at
                        // start.
                        time /= 60f;
                        PPM = time == 0 ? 0 : (int)(Math.Round(PunchCount / time, MidpointRounding.AwayFromZero));
                        if (PunchCount >= 1)
                        {
                            // BreakStreak holds the time of the last PunchCount change, so after
                            // five seconds without one this Note is pushed again on each tick
                            // until PunchCount changes.
                            if ((DateTime.Now - BreakStreak).TotalSeconds >= 5)
                            {
                                noteStream.OnNext(new Note(0, 0, Pad.One, false));
                            }
                        }
                    }
                })
                .Select(_ => string.Empty)
                .ToProperty(this, nameof(TimeElapsed));
            // Stamps the current time whenever PunchCount changes, including its first value at
            // construction.
            breakStreak = this.WhenAnyValue(x => x.PunchCount)
                .Select(_ => DateTime.Now)
                .ToProperty(this, nameof(BreakStreak));
        }

        public override string Title => "WORKOUT";
        public override string Subtitle => "Freestyle";
        public override bool HasBackButton { get { return true; } }

        public string Timer
        {
            get => timer;
            set => this.RaiseAndSetIfChanged(ref timer, value);
        }

        public float PPM
        {
            get => ppm;
            set => this.RaiseAndSetIfChanged(ref ppm, value);
        }

        public bool Started
        {
            get
            {
                return started;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref started, value);
            }
        }
        
        public int TimerSeconds
        {
            get => timerSeconds;
            set => this.RaiseAndSetIfChanged(ref timerSeconds, value);
        }

        public bool ShowStopwatch
        {
            get
            {
                return showStopwatch.Value;
            }
        }

        public string TimeElapsed
        {
            get
            {
                return timeElapsed?.Value;
            }
        }

        public DateTime BreakStreak
        {
            get
            {
                return breakStreak.Value;
            }
        }

        public ReactiveCommand<int, Unit> StartCommand { get; }
        public ReactiveCommand<Unit, Unit> EndCommand { get; }

        /// <summary>
        /// Only the static flag is set here; the session starts through StartCommand.
        /// </summary>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {

            OnThisScreen = true;

        }

        /// <summary>
        /// Each subscription is null-conditional because Start may not have run, and each device
        /// branch sets only its own subscriptions.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            OnThisScreen = false;
            resultsSubscription?.Dispose();
            goIndicationSubscription?.Dispose();
            goUpdateSubscription?.Dispose();
            appSleepSubscription?.Dispose();
        }

        /// <summary>
        /// Waits in one-second steps until syncCancellation is cancelled and does nothing else;
        /// async void lets Start call it without waiting.
        /// </summary>
        private async void RunSync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// timerValue is in minutes and zero selects stopwatch mode. Started is set before any
        /// await, so a second call returns a completed task without resubscribing.
        /// </summary>
        private Task Start(int timerValue)
        {
            if (Started) return Task.FromResult(0);
            Started = true;

            ContentSelection.Clear();
            ContentSelection.Add(new SongSelection
            {
                Track = dummyTrack,
                Difficulty = 0
            });

            // The session is ended and saved when the app goes to sleep, with failures logged
            // rather than thrown.
            appSleepSubscription = App.Asleep
                .Where(x => x)
                .Subscribe(async (_) =>
                {
                    try
                    {
                        await Exit();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Freestyle session could not be ended");
                    }
                });

            // The tick handler skips work while start is null, so ticks between Started and this
            // line do nothing.
            start = DateTime.Now;
            TimerSeconds = timerValue * 60;
            if (TimerSeconds != 0)
                Timer = TimeDisplay.SecondsToClockString(TimerSeconds).Replace(":", " : ");

            // The device setup and the analytics event run on a thread-pool task, which
            // StartCommand awaits.
            return Task.Run(async () =>
            {
                // Both GO streams are relabelled with the current PunchCount and the milliseconds
                // since start before entering the base streams.
                if (Galnovik.Api.Client.ApiClientBase.DeviceType == Galnovik.Api.Models.Workouts.DeviceType.GeometricOmni)
                {
                    goIndicationSubscription = headUnitService.GOTransport.NoteStream
                        .Subscribe(punch =>
                        {
                            // Subscribe to GO Notes
                            noteStream.OnNext(new Note((ushort)PunchCount, (uint)(DateTime.Now - start.Value).TotalMilliseconds, 0, true, 0,
                                true, null, true, false, false, punch));
                        });

                    goUpdateSubscription = headUnitService.GOTransport.NoteUpdateStream
                        .Subscribe(punch =>
                        {
                            // Subscribe to GO Note Data Updates
                            noteDataStream.OnNext(new Note((ushort)PunchCount, (uint)(DateTime.Now - start.Value).TotalMilliseconds, 0, true, 0,
                                true, (UInt32)punch.Speed, true, true, false, punch));
                        });
                }
                else
                {
                    // The callback gives the transport milliseconds since start, or 0 if start is
                    // unset. On a failed response OnDeviceDisconnect is called and the analytics
                    // event is skipped.
                    var result = await headUnitService.HeadUnitTransport.StartFreestyle(() => start.HasValue ? (uint)(DateTime.Now - start.Value).TotalMilliseconds : 0);
                    if (result.State != DeviceResponse.States.Success)
                    {
                        OnDeviceDisconnect();
                        return;
                    }

                    results = result.Info;
                    // Notes from the head unit flow straight into noteStream until OnNavigatedFrom
                    // disposes this subscription.
                    resultsSubscription = results.Subscribe(noteStream);
                    RunSync(syncCancellation.Token);
                }

                AnalyticsClient.FreestyleStarted(timerValue == 0 ? "Stopwatch" : $"{timerValue} Min Timer");
            });
        }

        private async Task Exit()
        {
            // Exchange returns the old value, so a 1 means another Exit already ran or is running.
            if (Interlocked.Exchange(ref exiting, 1) == 1) return;
            try
            {
                PlaybackService.gameType = Galnovik.Services.Content.ContentTypes.WorkoutTypes.Freestyle;
                // Cancelling the sync loop and disposing the tick pipeline come first so no
                // further countdown can call Exit again.
                syncCancellation?.Cancel();
                timeElapsed?.Dispose();
                await headUnitService.HeadUnitTransport.Idle();
                // The length is measured after Idle completes, so it includes the time spent
                // waiting for the head unit.
                if (start != null)
                    dummyTrack.LengthSeconds = (int)(DateTime.Now - start.Value).TotalSeconds;

                AnalyticsClient.FreestyleCompleted("Freestyle", dummyTrack.LengthSeconds, PunchCount, BestStreak, AverageForceRating);

                var request = new AddFreestyleWorkoutRequest()
                {
                    completedAt = DateTime.UtcNow.ToString("o"),
                    playTimeSeconds = dummyTrack.LengthSeconds,
                    punchesThrown = PunchCount,
                    deviceId = headUnitService.HeadUnitTransport.LastConnectedSerialNumber.GetValueOrDefault().ToString(),
                    forceRating = AverageForceRating,
                    velocity = AverageVelocity / 2.237f,
                    maxCombo = BestStreak,
                    punchData = PunchData,
                    deviceType = Galnovik.Api.Models.Workouts.DeviceType.GalnoVik.ToString()
                };

                var response = await userService.WorkoutHistory.SaveFreestyleWorkout(request);
                var navigationParams = new NavigationParameters();

                PlaybackService.currentResult = new SessionResult
                {
                    PunchCount = PunchCount,
                    CurrentStreak = CurrentStreak,
                    BestStreak = BestStreak,
                    AverageForceRating = AverageForceRating,
                    Velocity = AverageVelocity,
                    PlaytimeSeconds = dummyTrack.LengthSeconds,
                    Difficulty = 0,
                    ResultId = response?.workoutId ?? -1,
                    SocialImages = response?.socialImages,
                };

                navigationParams.Add("workouttype", "Freestyle");

                // if freestyle is more than 1 min, set flag for feedback popup
                if (dummyTrack.LengthSeconds > 60)
                    PlaybackService.completedContentThisSession = true;

                // This navigation is the final step; if it or any earlier step throws, the catch
                // reopens the session.
                await NavigateAsync("EndScreen_Freestyle", navigationParams);
            }
            catch
            {
                // A failed end leaves the session open, so END WORKOUT or back can try again.
                Interlocked.Exchange(ref exiting, 0);
                throw;
            }
        }

        /// <summary>
        /// Once a session has started, back goes through Exit, so it saves and opens the end
        /// screen; before that it uses the base behaviour.
        /// </summary>
        public async override Task GoBack(INavigationParameters aNavigationParams = null)
        {
            if (Started)
            {
                await Exit();
            }
            else
                await base.GoBack();
        }
    }
}
