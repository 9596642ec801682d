/*
 * Drives the screen for pairing a Galnovik device over Bluetooth, then routes the user on once the
 * device is ready. OnNavigatedTo picks a destination and a random pad to punch, then starts a
 * scan. When the scan reports Ready, the device's readiness stream feeds OnDeviceReady.
 * OnDeviceReady checks firmware and premium status, shows the success layout, and navigates after
 * two seconds. Layout, header, subtext and two timer-driven progress values are bindable state
 * that move through PairGalnovik, PairingGalnovik and PairingSuccess. Back presses, connection
 * failures and a ten-second pairing timeout all end in GoBack, which cancels the scan and
 * navigates away.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Prism.Navigation;
using ReactiveUI;
using velreza.Infrastructure;
using velreza.Controls;
using Galnovik.Services.User;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.HeadUnit.Data;
using Serilog;
using velreza.Analytics;
using Galnovik.XamarinForms;
using Galnovik.XamarinForms.Themes;

namespace velreza.ViewModels
{
    /// <summary>
    /// Inherits top-bar navigation from TopBarViewModelBase and reports HasBackButton as true, so
    /// BackCommand is what the back button runs.
    /// </summary>
    public class DeviceSelectViewModel : TopBarViewModelBase
    {
        IUserService userService;
        IBluetoothService headUnitService;
        NavigationParameters RouteTo;

        public DeviceSelectViewModel(INavigationService navigationService, IUserService userService, IBluetoothService headUnitService) : base(navigationService)
        {
            this.userService = userService;
            this.headUnitService = headUnitService;
            BackCommand = ReactiveCommand.CreateFromTask(() => GoBack());

            // The icon is white only on the PairGalnovik layout.
            lbIconColor = this.WhenAnyValue(x => x.CurrentLayout)
                .Select(x => x == Layout.PairGalnovik ? Color.White : DarkTheme.GetXColorByName("PrimaryMain"))
                .ToProperty(this, nameof(LBIconColor));

            // DeviceReady starts with false, so OnDeviceReady receives false once at construction,
            // which only clears its running flag. The subscription is kept so OnDeviceReady can
            // dispose it after the first true value.
            deviceReadySubscription = DeviceReady.Subscribe(OnDeviceReady);
        }

        public override bool HasBackButton => true;

        public string Header { get => header; set => this.RaiseAndSetIfChanged(ref header, value); }

        public string Subtext { get => subtext; set => this.RaiseAndSetIfChanged(ref subtext, value); }

        public Layout CurrentLayout { get => currentLayout; set => this.RaiseAndSetIfChanged(ref currentLayout, value); }

        public double PairingAnimationProgress { get => pairingAnimationProgress; set => this.RaiseAndSetIfChanged(ref pairingAnimationProgress, value); }

        public double SuccessAnimationProgress { get => successAnimationProgress; set => this.RaiseAndSetIfChanged(ref successAnimationProgress, value); }

        public velreza.Controls.LBHeadunit.DeviceImage LBHeadunitImage { get => lbHeadunitImage; set => this.RaiseAndSetIfChanged(ref lbHeadunitImage, value); }

        /// <summary>
        /// Every subscriber first receives false and then whatever the device's readiness
        /// observable pushes into the subject, once StartNewScan has connected it.
        /// </summary>
        public IObservable<bool> DeviceReady => deviceReady.StartWith(false);

        public Color LBIconColor => lbIconColor.Value;

        public enum Layout
        {
            /// <summary>
            /// None is the default value of currentLayout until PairGalnovikScreen sets
            /// PairGalnovik.
            /// </summary>
            None,
            NoGalnovikFound,
            PairGalnovik,
            PairingGalnovik,
            PairingSuccess,
        }

        /// <summary>
        /// Chooses where to go after pairing. Parameters that already contain "route" are reused
        /// whole. Otherwise, with a current song and a current match the route is MatchPreplay;
        /// with a song and no match it is DifficultySelect; with no song it is Workout.
        /// </summary>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            if (parameters.ContainsKey("route"))
                RouteTo = (NavigationParameters)parameters;
            else if (ContentSelection.CurrentSong != null)
                if (Galnovik.PlaybackService.currentMatch != null)
                    RouteTo = new NavigationParameters() { { "route", "MatchPreplay" } };
                else
                    RouteTo = new NavigationParameters() { { "route", "DifficultySelect" } };
            else
                RouteTo = new NavigationParameters() { { "route", "Workout" } };

            // Random.Next(0, 6) returns 0 to 5. The same index both selects the highlighted pad
            // image and is passed to the scan, so the device found is the one punched on that pad.
            PadToConnect = new Random().Next(0, 6);
            PairGalnovikScreen(PadToConnect);
            StartNewScan();

        }

        /// <summary>
        /// Clearing the animating flags stops both animation timers on their next tick. Removing
        /// the failure handler stops a late connection failure from raising an alert on a screen
        /// that is no longer shown.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            GalnovikViewModelBase.Reconnecting = false;
            headUnitService.HeadUnitTransport.OnConnectionFailed -= OnConnectionFailed;
            isPairingAnimating = false;
            isSuccessAnimating = false;
            base.OnNavigatedFrom(parameters);
        }

        /// <summary>
        /// During PairingGalnovik a normal back press only sets goBackAndDisconnect. OnDeviceReady
        /// and PairingSuccessScreen act on that flag later, so pairing is never abandoned halfway.
        /// force skips this deferral.
        /// </summary>
        async Task GoBack(bool force = false)
        {
            if (CurrentLayout == Layout.PairingGalnovik && !force)
            {
                goBackAndDisconnect = true;
                return;
            }

            // PairingSuccessScreen sets this layout before it calls GoBack for a deferred back
            // press, so the device that just paired is disconnected here.
            if (CurrentLayout == Layout.PairingSuccess)
            {
                headUnitService.HeadUnitTransport.Disconnect();
            }
            // Cancelling ends the retry loop in StartNewScan and signals the token passed to
            // FindGalnovikDevice.
            cancelScanSource.Cancel();
            // The Playback_Freestyle route is swapped for Workout before going back, so back never
            // lands on Playback_Freestyle.
            if ((string)RouteTo["route"] == "Playback_Freestyle")
            {
                RouteTo = new NavigationParameters() { { "route", "Workout" } };
            }
            // A "back" entry, when present, wins over "route" as the destination, and the same
            // parameters are passed along.
            if (RouteTo.ContainsKey("back"))
                await NavigateAsync((string)RouteTo["back"], RouteTo, animated: RouteTo.ContainsKey("back"));
            else
                await NavigateAsync((string)RouteTo["route"], RouteTo, animated: true);
        }

        CancellationTokenSource cancelScanSource;
        public int PadToConnect;
        private async void StartNewScan()
        {
            // A new source is made for each scan, and GoBack cancels whichever source is current.
            cancelScanSource = new CancellationTokenSource();

            // Seeding with Disconnected makes the loop below run at least once.
            DeviceResponse<IObservable<bool>> observableResponse = DeviceResponse<IObservable<bool>>.Disconnected;

            // Retry if bluetooth is off after announcing the error prompt
            while (!cancelScanSource.IsCancellationRequested && observableResponse.State == DeviceResponse.States.Disconnected)
            {
                try
                {
                    observableResponse = await headUnitService.HeadUnitTransport.FindGalnovikDevice(PadToConnect, cancelScanSource.Token, new HeadUnitValues
                    {
                        PuckThresholds = userService.Preferences.PunchThresholds,
                        LaneTimeLength = 1000
                    });
                }
                catch (Exception e)
                {
                    // After the alert, GoBack cancels the token, so the while condition ends the
                    // loop instead of retrying.
                    Log.Error(e, e.Message);
                    await Device.InvokeOnMainThreadAsync(async () => await App.Current.MainPage.DisplayAlert("Bluetooth Error", "Galnovik requires Bluetooth. Ensure Bluetooth is turned on to connect.", "OK"));
                    await GoBack();
                }
            }

            // Any state other than Ready, such as a cancelled scan, leaves the screen as it is
            // without pairing.
            if (observableResponse.State != DeviceResponse.States.Ready)
                return;

            // Pushes the device's readiness values into the deviceReady subject, which reaches
            // OnDeviceReady through the constructor's subscription.
            observableResponse.Info.Subscribe(deviceReady);
            // The failure handler is attached only once a device is found. OnDeviceReady removes
            // it after pairing succeeds, and OnNavigatedFrom removes it on leave.
            headUnitService.HeadUnitTransport.OnConnectionFailed += OnConnectionFailed;
            PairingGalnovikScreen();
        }

        /// <summary>
        /// Static, so one failure alert at a time is shown across all instances. Failures that
        /// arrive while it is open are dropped.
        /// </summary>
        static bool showingFailPrompt;
        private void OnConnectionFailed(object sender, Exception ex) => OnConnectionFailed("Bluetooth Error", "Connection failed, please try again.");
        private async void OnConnectionFailed(string title, string message)
        {
            // Clearing this cancels the pending ten-second pairing timeout, so one failure does
            // not also fire as a timeout.
            stuckOnPairing = false;
            if (!showingFailPrompt)
            {
                showingFailPrompt = true;
                await Device.InvokeOnMainThreadAsync(async () => await App.Current.MainPage.DisplayAlert(title, message, "OK"));
                showingFailPrompt = false;
                // force is needed because this can fire while the layout is PairingGalnovik, where
                // a normal GoBack would only set the flag.
                await GoBack(force: true);
            }
        }

        bool onDeviceReadyRunning;
        readonly object onDeviceReadyRunningLock = new object();
        /// <summary>
        /// Handles the first true readiness value. The lock-guarded flag rejects a second
        /// concurrent true, and disposing the subscription stops any later values.
        /// </summary>
        private async void OnDeviceReady(bool ready)
        {
            if (ready)
            {
                lock (onDeviceReadyRunningLock)
                {
                    if (onDeviceReadyRunning)
                        return;
                    onDeviceReadyRunning = true;
                }

                deviceReadySubscription.Dispose();

                var alertTitle = "Internet Connection";
                var alertMessage = "When you connect to a device we check that you have up-to-date firmware. We were unable to complete this check. Please confirm you are connected to the internet and try again.";

                // Both the firmware check and the premium check need network access. If either
                // fails, the device is disconnected and the same internet alert is shown, which
                // also navigates back.
                DeviceResponse<bool> needsUpdate = await headUnitService.HeadUnitTransport.NeedsFirmwareUpdate();
                if (needsUpdate.State != DeviceResponse.States.Ready)
                {
                    headUnitService.HeadUnitTransport.Disconnect();
                    OnConnectionFailed(alertTitle, alertMessage);
                    return;
                }
                // Cleared before checking, so the premium result belongs to the serial number just
                // connected.
                userService.Account.DevicePremium = null;
                if (!(await userService.Account.CheckPremium(headUnitService.HeadUnitTransport.LastConnectedSerialNumber)))
                {
                    headUnitService.HeadUnitTransport.Disconnect();
                    OnConnectionFailed(alertTitle, alertMessage);
                    return;
                }
                // Each disconnect from now on clears the cached premium state and reports the
                // disconnect to analytics.
                headUnitService.HeadUnitTransport.OnDisconnectEvent += (object sender, EventArgs args) => userService.Account.DevicePremium = null;
                headUnitService.HeadUnitTransport.OnDisconnectEvent += (object sender, EventArgs args) => AnalyticsClient.GalnovikDisconnected(headUnitService.HeadUnitTransport.LastConnectedSerialNumber);
                headUnitService.HeadUnitTransport.OnConnectionFailed -= OnConnectionFailed;
                PairingSuccessScreen();
                isPairingAnimating = false;
                AnalyticsClient.GalnovikConnected(headUnitService.HeadUnitTransport.LastConnectedSerialNumber);
                // A back press during pairing has already been handled through
                // PairingSuccessScreen's GoBack, so no forward navigation is scheduled.
                if (goBackAndDisconnect)
                    return;

                // One-shot timer: the due time is 2000 ms and the period is Timeout.Infinite. This
                // shows the success screen for two seconds, then opens FirmwareUpgrade when an
                // update is needed, otherwise the chosen route. The callback disposes its own
                // timer.
                Timer timer = null;
                timer = new Timer(async (obj) =>
                {
                    try
                    {
                        if (needsUpdate.Info)
                            await NavigateAsync("FirmwareUpgrade", RouteTo, animated: true);
                        else
                            await NavigateAsync((string)RouteTo["route"], RouteTo, animated: true);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, e.Message);
                    }
                    timer.Dispose();
                }, null, 2000, Timeout.Infinite);
            }
            // The flag is cleared here for false values and after the timer is scheduled. The
            // early returns above leave it set.
            lock (onDeviceReadyRunningLock)
            {
                onDeviceReadyRunning = false;
            }
        }

        #region Animation

        private bool goBackAndDisconnect;
        IDisposable deviceReadySubscription;
        string header = string.Empty;
        string subtext = string.Empty;
        Layout currentLayout;
        double pairingAnimationProgress;
        double successAnimationProgress;
        velreza.Controls.LBHeadunit.DeviceImage lbHeadunitImage;
        readonly System.Reactive.Subjects.ISubject<bool> deviceReady = new System.Reactive.Subjects.Subject<bool>();
        readonly ObservableAsPropertyHelper<Color> lbIconColor;
        bool stuckOnPairing;
        bool isPairingAnimating;
        readonly object isPairingAnimatingLock = new object();
        bool isSuccessAnimating;
        readonly object isSuccessAnimatingLock = new object();

        void PairGalnovikScreen(int pad)
        {
            // The pad index from OnNavigatedTo is cast directly to the image enum, so the image
            // shown matches the pad being scanned for.
            LBHeadunitImage = (LBHeadunit.DeviceImage)pad;
            Header = "Pair Galnovik";
            // The subtext embeds a font tag in the theme's PrimaryMain color around the word
            // "highlighted".
            Subtext = $"Please punch the pad <font color=\"{DarkTheme.GetColorByName("PrimaryMain")}\">highlighted</font> below<br>on the device you want to connect";
            CurrentLayout = Layout.PairGalnovik;
            stuckOnPairing = false;
        }

        void PairingGalnovikScreen()
        {
            CurrentLayout = Layout.PairingGalnovik;
            Header = "Pairing Galnovik";
            Subtext = "";

            isPairingAnimating = true;
            // Ticks every 100 ms on a timer thread until isPairingAnimating is cleared, by
            // OnDeviceReady or OnNavigatedFrom.
            System.Timers.Timer pairAnimTimer = new System.Timers.Timer()
            {
                Interval = 100
            };
            pairAnimTimer.Elapsed += PairingAnimationUpdate;
            pairAnimTimer.Start();

            // Set before the timeout task starts, so the check after the 10000 ms delay sees the
            // current pairing attempt.
            stuckOnPairing = true;
            // Pairing must finish within 10 s. PairingSuccessScreen or a reported failure
            // (OnConnectionFailed) clears stuckOnPairing, which cancels this timeout.
            Task.Run(async () =>
            {
                await Task.Delay(10000);
                if (stuckOnPairing)
                {
                    OnConnectionFailed(this, new TimeoutException());
                }
            });
        }

        async void PairingSuccessScreen()
        {
            stuckOnPairing = false;
            LBHeadunitImage = LBHeadunit.DeviceImage.Blank;
            Header = "Pairing Success!";
            Subtext = "";
            CurrentLayout = Layout.PairingSuccess;

            // A back press made during pairing is carried out now. Because the layout is already
            // PairingSuccess, GoBack disconnects the device.
            if (goBackAndDisconnect)
            {
                await GoBack();
                return;
            }

            isSuccessAnimating = true;
            System.Timers.Timer successAnimTimer = new System.Timers.Timer()
            {
                Interval = 100
            };
            successAnimTimer.Elapsed += SuccessAnimationUpdate;
            successAnimTimer.Start();
        }

        /// <summary>
        /// The lock covers only reading the flag. Once the flag is false, the timer that raised the
        /// event stops itself.
        /// </summary>
        void PairingAnimationUpdate(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (isPairingAnimatingLock)
            {
                if (!isPairingAnimating)
                {
                    ((System.Timers.Timer)sender).Stop();
                    return;
                }
            }
            // Adds 0.05 per 100 ms tick, so one cycle from 0 to 1 takes about twenty ticks,
            // roughly two seconds, before wrapping back to 0.
            if (PairingAnimationProgress >= 1)
            {
                PairingAnimationProgress = 0;
            }
            PairingAnimationProgress += 0.05;
        }

        /// <summary>
        /// Works the same way as PairingAnimationUpdate, for the success animation, with
        /// isSuccessAnimating as the stop flag.
        /// </summary>
        void SuccessAnimationUpdate(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (isSuccessAnimatingLock)
            {
                if (!isSuccessAnimating)
                {
                    ((System.Timers.Timer)sender).Stop();
                    return;
                }
            }
            if (SuccessAnimationProgress >= 1)
            {
                SuccessAnimationProgress = 0;
            }
            SuccessAnimationProgress += 0.05;
        }
        #endregion
    }
}
