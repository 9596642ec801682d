/*
 * Drives an audio calibration screen that measures how far a user's punches land from a played
 * beat and saves the result as the device delay preference. On arrival the head unit either shows
 * a menu, where the center pad declines and the right pad accepts, or goes straight into
 * calibration. Calibration plays an embedded beat, starts freestyle mode timed by the player's
 * position, and counts incoming punches. At ten punches it computes the offset, saves it and idles
 * the unit without leaving the screen. Cancel, decline and back all idle the head unit, and all of
 * them except completion navigate back.
 */
using Galnovik.Services.HeadUnit;
using Galnovik.Services.HeadUnit.Data;
using Galnovik.Services.User;
using velreza.Analytics;
using velreza.Infrastructure;
using Plugin.SimpleAudioPlayer;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Threading.Tasks;
using System.Reflection;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Reactive.Concurrency;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace velreza.ViewModels
{
    public class CalibrationViewModel : TopBarViewModelBase
    {
        private readonly IUserService userService;
        private readonly IBluetoothService headUnitService;
        /// <summary>
        /// One shared player: Calibrate loads the beat into it and freestyle timestamps read its
        /// CurrentPosition, so stopping it in Cancel also stops the timing source.
        /// </summary>
        private ISimpleAudioPlayer audioPlayer = CrossSimpleAudioPlayer.Current;

        /// <summary>
        /// Punch count at which calibration completes; CalculateOffset also takes only this many
        /// punches, and its median indexes need at least six.
        /// </summary>
        private const int PunchesRequired = 10;

        public override string Title => "SETTINGS";

        public override string Subtitle => "Audio Calibration";

        public override bool HasBackButton => true;

        /// <summary>
        /// Starts true and is cleared by Reset when the prompt menu is shown; BackCommand uses it
        /// to choose between Cancel and Decline.
        /// </summary>
        private bool calibrationStarted = true;
        public bool CalibrationStarted
        {
            get => calibrationStarted;
            set => this.RaiseAndSetIfChanged(ref calibrationStarted, value);
        }

        private int punchCount = 0;
        public int PunchCount
        {
            get => punchCount;
            set => this.RaiseAndSetIfChanged(ref punchCount, value);
        }

        private readonly ObservableAsPropertyHelper<bool> calibrationComplete;
        public bool CalibrationComplete => calibrationComplete.Value;

        private readonly ObservableAsPropertyHelper<string> endButtonText;
        public string EndButtonText => endButtonText.Value;

        /// <summary>
        /// Set on first navigation and cleared on leaving; it blocks repeated OnNavigatedTo setup
        /// and makes the menu's pad handler ignore presses once the screen is gone.
        /// </summary>
        private bool onThisScreen;

        private NoteCollection punches;
        private IDisposable resultsSubscription;

        public ReactiveCommand<Unit, Unit> AcceptCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> DeclineCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> DefaultCommand { get; private set; }

        public CalibrationViewModel(INavigationService navigationService, IUserService userService, IBluetoothService headUnitService) : base(navigationService)
        {
            this.userService = userService;
            this.headUnitService = headUnitService;

            AcceptCommand = ReactiveCommand.CreateFromTask(Calibrate);
            DeclineCommand = ReactiveCommand.CreateFromTask(Decline);
            DefaultCommand = ReactiveCommand.CreateFromTask(RestoreDefault);
            CancelCommand = ReactiveCommand.CreateFromTask(() => Cancel());
            // Back runs on a thread-pool task: during calibration it stops audio and idles through
            // Cancel, otherwise it records a decline through Decline, and both then navigate back.
            BackCommand = ReactiveCommand.CreateFromTask(() => Task.Run(async () =>
           {
               if (calibrationStarted) { await Cancel(); }
               else { await Decline(); }
           }));

            // Goes true once PunchCount reaches PunchesRequired, for example at the tenth punch,
            // and the side effect then saves the computed offset; StartWith keeps the property
            // false before any count arrives.
            calibrationComplete = this.WhenAnyValue(x => x.PunchCount)
                .Select(x => x >= PunchesRequired)
                .StartWith(false)
                .Do(async x => { if (x) { await OnCalibrationComplete(); } })
                .ToProperty(this, x => x.CalibrationComplete);

            // The end button reads "Ok" after calibration finishes and "Cancel" while it is still
            // running.
            endButtonText = this.WhenAnyValue(x => x.CalibrationComplete)
                                .Select(x => x ? "Ok" : "Cancel")
                                .ToProperty(this, x => x.EndButtonText);
        }

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            if (onThisScreen) { return; }
            onThisScreen = true;

            // A "layout" parameter equal to "calibrate" skips the accept/decline menu and starts
            // calibration at once; any other value, or no value, shows the menu.
            var needsCalibration = parameters.ContainsKey("layout") && ((string)parameters["layout"]) == "calibrate";
            if (needsCalibration) { await Calibrate(); }

            else { await PromptForCalibration(); }

            base.OnNavigatedTo(parameters);
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            onThisScreen = false;
            // Stops receiving punches so PunchCount no longer changes after leaving; the field is
            // null when calibration never reached freestyle mode.
            resultsSubscription?.Dispose();
            base.OnNavigatedFrom(parameters);

        }

        private void Reset()
        {
            CalibrationStarted = false;
            PunchCount = 0;
        }

        private async Task PromptForCalibration()
        {
            Reset();
            // Silences any beat left from an earlier calibration before the menu appears.
            audioPlayer.Stop();

            // Lights the pads for the menu; a response other than success is handled as a lost
            // device, which cancels and navigates back.
            var result = await headUnitService.HeadUnitTransport.StartMenu(
                PuckColor.Warmup, PuckColor.Warmup, PuckColor.Warmup, PuckColor.Yellow, PuckColor.Green, PuckColor.Warmup).ConfigureAwait(false);

            if (result.State != DeviceResponse.States.Success)
            {
                OnDeviceDisconnect();
                return;
            }

            result.Info.Subscribe(async note =>
            {
                if (!onThisScreen) { return; }
                // Presses are also ignored while any playback screen reports that it is showing.
                if (Playback_PunchTracksViewModel.OnThisScreen || Playback_VideoViewModel.OnThisScreen || Playback_FreestyleViewModel.OnThisScreen) { return; }
                // Center pad declines and right pad accepts; other pads do nothing.
                switch (note.Pad)
                {
                    case Pad.Center:
                        DeclineCommand.Execute().Subscribe();
                        break;
                    case Pad.Right:
                        AcceptCommand.Execute().Subscribe();
                        break;
                }
            });
        }

        public override async void OnDeviceDisconnect()
        {
            await Cancel();
            base.OnDeviceDisconnect();
        }

        private async Task Calibrate()
        {
            // Puts the head unit into idle before calibrating, whatever mode it was in.
            var result = await headUnitService.HeadUnitTransport.Idle().ConfigureAwait(false);
            AnalyticsClient.CalibrationStarted();

            CalibrationStarted = true;
            PunchCount = 0;

            try
            {
                var player = audioPlayer;
                // The beat comes from an embedded resource; any failure loading or playing it
                // shows an alert and declines instead of starting freestyle.
                var beatStream = await GetStreamFromFile("Audio.Calibration_Beat.wav");
                player.Load(beatStream);

                audioPlayer.Play();
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                await Device.InvokeOnMainThreadAsync(async () => { await Application.Current.MainPage.DisplayAlert("Calibration Error", "An error occurred running calibration, please try again. If the problem persists please contact support.", "OK"); });
                await Decline();
                return;
            }

            // Each punch is stamped with the player's current position times 1000, for example
            // 1.52 becomes 1520, so punch times line up with the beat audio.
            var freestyleResult = await headUnitService.HeadUnitTransport.StartFreestyle(() => (uint)(audioPlayer.CurrentPosition * 1000)).ConfigureAwait(false);
            if (freestyleResult.State != DeviceResponse.States.Success)
            {
                OnDeviceDisconnect();
                return;
            }

            punches = freestyleResult.Info;
            // Each punch updates PunchCount; errors are only logged and the completion handler
            // does nothing.
            resultsSubscription = punches.Subscribe(PunchReceived, PunchError, () => { });
        }

        private async Task Decline()
        {
            await headUnitService.HeadUnitTransport.Idle();
            AnalyticsClient.CalibrationDeclined();
            await GoBack();
        }

        /// <summary>
        /// Audio is stopped on the main thread. Passing navigate as false, as completion does,
        /// idles the head unit but keeps the screen open.
        /// </summary>
        private async Task Cancel(bool navigate = true)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                audioPlayer.Stop();
            });

            await headUnitService.HeadUnitTransport.Idle();
            if (navigate) { await GoBack(); }
        }

        private async Task RestoreDefault()
        {
            // Sets the delay to zero and reports the previous value with the flag set to true,
            // then cancels back.
            var oldValue = userService.Preferences.DeviceDelay;
            userService.Preferences.DeviceDelay = 0;

            AnalyticsClient.CalibrationCompleted(oldValue, 0, true);

            await Cancel();
        }

        private void PunchError(Exception error) => Log.Error(error, error.Message);
        /// <summary>
        /// The count is read from the collection instead of being incremented, so it follows
        /// however many notes the collection holds.
        /// </summary>
        private void PunchReceived(Note value) => PunchCount = punches.NoteCount;

        private async Task OnCalibrationComplete()
        {
            var oldOffset = userService.Preferences.DeviceDelay;
            // Stores the median punch offset in milliseconds as the new device delay and reports
            // the old and new values with the flag set to false.
            userService.Preferences.DeviceDelay = CalculateOffset(punches);

            AnalyticsClient.CalibrationCompleted(oldOffset, userService.Preferences.DeviceDelay, false);

            await Cancel(false);
        }

        private Task<Stream> GetStreamFromFile(string filename)
        {
            // The resource name is the "velreza." prefix followed by the given file name.
            return Task.Run(() => typeof(App).GetTypeInfo().Assembly.GetManifestResourceStream("velreza." + filename));
        }

        /// <summary>
        /// Measures each punch's distance from the nearest multiple of 750 ms on the audio timeline
        /// and returns the median of those distances, so a few stray punches move the result
        /// little.
        /// </summary>
        private float CalculateOffset(NoteCollection notes)
        {
            var avgOffset = 0;
            var offsets = new List<int>();
            var playStart = 750;

            foreach (var punch in notes.ToEnumerable().Take(PunchesRequired))
            {
                // For example a punch at 1520 ms gives 20, and one at 1460 ms gives 710, which
                // folds to 40; early and late punches both become a distance from 0 to 375.
                var offset = (int)punch.TimeMS % 750;
                if (offset > 375) { offset = 750 - offset; }

                offsets.Add(offset);

                while (playStart < (punch.TimeMS < 750 ? 0 : punch.TimeMS - 750))  { playStart += 750; }
                playStart += 750;
                avgOffset += offset;
            }

            var avg = avgOffset / 10.0f;
 
            // With ten sorted values the median is the mean of the fifth and sixth, for example 18
            // and 24 give 21.
            offsets.Sort();
            float offSetAvg = offsets[4];
            offSetAvg = (offSetAvg + offsets[5]) / 2;

            return offSetAvg;
        }
    }
}
