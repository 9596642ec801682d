/*
 * Backs the settings screen. Preference toggles and text fields read and write straight through to
 * userService.Preferences and raise their own change notifications. Connection label, battery
 * label and logo color come from the head unit and glove transport streams through CombineLatest.
 * While the page is shown, a volume button handler keeps the slider in sync with the system
 * volume; it is attached in OnNavigatedTo and removed in OnNavigatedFrom. Commands navigate
 * elsewhere or connect and disconnect devices.
 */
using velreza.Analytics;
using velreza.Infrastructure;
using Galnovik.Services;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.User;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Galnovik.Api.Client;
using Device = Xamarin.Forms.Device;

namespace velreza.ViewModels
{
    public partial class PreferencesViewModel : TopBarViewModelBase
    {
        /// <summary>
        /// Holds the user's preferences; most properties below store into it directly instead of
        /// into fields.
        /// </summary>
        private readonly IUserService userService;
        private readonly IVolumeService volumeService;
        /// <summary>
        /// Gives access to both the head unit transport and the glove (GO) transport.
        /// </summary>
        private readonly IBluetoothService headUnitService;

        /// <summary>
        /// Each helper turns an observable into a bindable property value; ToProperty with no
        /// initial value reports null or default until the first emission.
        /// </summary>
        private ObservableAsPropertyHelper<string> connectText;
        private ObservableAsPropertyHelper<string> batteryText;
        private readonly ObservableAsPropertyHelper<string> lightPunchText;
        private readonly ObservableAsPropertyHelper<Color> logoColor;
        private float volumeSlider;
        private bool castingDelayNegative;
        private bool loading;

        public PreferencesViewModel(
            INavigationService navigationService,
            IUserService userService,
            IBluetoothService headUnitService,
            IVolumeService volumeService) : base(navigationService)
        {
            this.userService = userService;
            this.volumeService = volumeService;
            this.headUnitService = headUnitService;
            ConnectCommand = ReactiveCommand.Create(Connect);
            SupportCommand = ReactiveCommand.CreateFromTask(SupportTapped);
            CalibrateCommand = ReactiveCommand.CreateFromTask(CalibrateTapped);
            LogoutCommand = ReactiveCommand.CreateFromTask(LogoutTapped);
            VolumeSliderDraggedCommand = ReactiveCommand.Create(VolumeSliderDragged);
            ConnectGOCommand = ReactiveCommand.CreateFromTask(ConnectGOTapped);
            HelpCommand = ReactiveCommand.CreateFromTask<string>(ShowHelpPopup);
            ManageRecommendationsCommand = ReactiveCommand.CreateFromTask(ManageRecommendations);
            // CombineLatest only emits once all three streams have produced a value, so
            // ConnectText stays null until then.
            connectText = headUnitService.HeadUnitTransport.OnConnected
                .CombineLatest(headUnitService.GOTransport.OnConnected('L'), headUnitService.GOTransport.OnConnected('R'), (LB, GoL, GoR) =>
                {
                    // A paired head unit takes priority over the gloves, so "Galnovik Paired"
                    // shows even if both gloves are paired too.
                    if (LB)
                        return "Galnovik Paired";
                    // Both gloves must be connected; with only one glove connected, the label
                    // falls back to a pairing prompt chosen by the device type.
                    if (GoL && GoR)
                        return "LB Go Paired";
                    if (ApiClientBase.DeviceType == Galnovik.Api.Models.Workouts.DeviceType.LBGo)
                        return "Pair LB Go";
                    return "Pair Galnovik";
                }).ToProperty(this, x => x.ConnectText);
            // Shows "--" for a disconnected glove or a reading of -1. For example, left connected
            // at 80 and right disconnected gives "LB Go Battery: (L) 80% (R) --".
            batteryText = headUnitService.GOTransport.OnConnected('L').CombineLatest(
                headUnitService.GOTransport.OnConnected('R'),
                headUnitService.GOTransport.OnBatteryLeft,
                headUnitService.GOTransport.OnBatteryRight,
                (l, r, lb, rb) => "LB Go Battery: (L) " + (l ? lb == -1 ? "--" : $"{lb}%" : "--") + " (R) " + (r ? rb == -1 ? "--" : $"{rb}%" : "--")).ToProperty(this, x => x.BatteryText);
            // The selector ignores the LightPunch value, so the text is the same whatever the
            // toggle's state.
            lightPunchText = this.WhenAnyValue(x => x.LightPunch)
                .Select(x => $"High Pad Sensitivity").ToProperty(this, x => x.LightPunchText);
            logoColor = headUnitService.HeadUnitTransport.OnConnected
                .CombineLatest(headUnitService.GOTransport.OnConnected('L'), headUnitService.GOTransport.OnConnected('R'), (LB, GoL, GoR) =>
                {
                    // Highlighted by the same rule as the connect label: the head unit, or both
                    // gloves; a single glove leaves the logo white.
                    if (LB || (GoL && GoR))
                        return Galnovik.XamarinForms.Themes.DarkTheme.GetXColorByName("PrimaryMain");
                    return Color.White;

                }).ToProperty(this, x => x.LBLogoColor);
        }

        public override string Title { get => "SETTINGS"; }
        public override bool HasBackButton => true;
        public Color LBLogoColor => logoColor.Value;
        public string ConnectText => connectText.Value;
        public string BatteryText => batteryText.Value;
        public bool SouthpawChecked
        {
            get => userService.Preferences.SouthpawMode;
            set
            {
                // The old value is read through the getter before the new one is stored, so
                // analytics receives both new and previous values; swapping these lines would
                // report the new value twice.
                AnalyticsClient.SettingChanged(value, SouthpawChecked, nameof(SouthpawChecked));
                userService.Preferences.SouthpawMode = value;
                this.RaisePropertyChanged(nameof(SouthpawChecked));
            }
        }
        public bool CountdownChecked
        {
            get => userService.Preferences.CountIn;
            set
            {
                AnalyticsClient.SettingChanged(value, CountdownChecked, nameof(CountdownChecked));
                userService.Preferences.CountIn = value;
                this.RaisePropertyChanged(nameof(CountdownChecked));
            }
        }
        public bool LightPunch
        {
            get => userService.Preferences.LightPunch;
            set
            {
                AnalyticsClient.SettingChanged(value, LightPunch, nameof(LightPunch));
                userService.Preferences.LightPunch = value;
                this.RaisePropertyChanged(nameof(LightPunch));
                // Thresholds are pushed only while the head unit is connected, and are read after
                // the new flag is stored.
                if(headUnitService.HeadUnitTransport.Connected)
                    headUnitService.HeadUnitTransport.SetForceThresholds(userService.Preferences.PunchThresholds);
            }
        }
        public string LightPunchText => lightPunchText.Value;
        public bool GOFlash
        {
            get => userService.Preferences.GOFlash;
            set
            {
                userService.Preferences.GOFlash = value;
                this.RaisePropertyChanged(nameof(GOFlash));
            }
        }
        /// <summary>
        /// Integer math multiplies before dividing. With a leeway of 10, this gives 30 / 4 = 7 and
        /// the post value gives 10 / 4 = 2. Because of truncation, the two can sum to less than the
        /// leeway.
        /// </summary>
        public int PRE_PUNCH_Placeholder => 3 * Playback_ThumboxerViewModel.PUNCH_DETECT_LEEWAY / 4;
        public string PRE_PUNCH_ALLOWANCE
        {
            get
            {
                return userService.Preferences.PRE_PUNCH_ALLOWANCE?.ToString();
            }
            set
            {
                // Empty or unparsable text such as "12a" clears the stored allowance to null, so
                // the getter then returns null and the entry shows empty.
                int? val = null;
                if (!string.IsNullOrEmpty(value) && int.TryParse(value, out int parsedVal))
                {
                    val = parsedVal;
                }
                userService.Preferences.PRE_PUNCH_ALLOWANCE = val;
                this.RaisePropertyChanged(nameof(PRE_PUNCH_ALLOWANCE));
            }
        }
        public int POST_PUNCH_Placeholder => Playback_ThumboxerViewModel.PUNCH_DETECT_LEEWAY / 4;
        public string POST_PUNCH_ALLOWANCE
        {
            get
            {
                return userService.Preferences.POST_PUNCH_ALLOWANCE?.ToString();
            }
            set
            {
                int? val = null;
                if (!string.IsNullOrEmpty(value) && int.TryParse(value, out int parsedVal))
                {
                    val = parsedVal;
                }
                userService.Preferences.POST_PUNCH_ALLOWANCE = val;
                this.RaisePropertyChanged(nameof(POST_PUNCH_ALLOWANCE));
            }
        }
        public float VolumeSlider { get => volumeSlider; set => this.RaiseAndSetIfChanged(ref volumeSlider, value); }
        public string VersionNumber => $"Galnovik {AppVersion.VersionNumber}";
        public string CastingDelay
        {
            // CastingDelay is stored as a non-nullable int, so the entry always shows a number,
            // never empty.
            get => userService.Preferences.CastingDelay.ToString();
            set
            {
                // Unlike the allowances, empty or unparsable text, other than a lone "-", stores
                // 0.
                int val = 0;
                if (!string.IsNullOrEmpty(value) && int.TryParse(value, out int valInt))
                {
                    val = valInt;
                }
                else if (value == "-")
                {
                    // Can't require numbers in the Entry because we need it to be nullable so partial invalid inputs become null/empty.
                    // In order to give the config value as an negative value, the hypen will become disabled when the first
                    // character is a hyphen, and so we have to turn off that disabled case briefly while the user is typing
                    // his desired negative number. This causes this setter to run with "-" when we don't want it to (to avoid
                    // exceptions from parsing null/empty).
                    return;
                }
                userService.Preferences.CastingDelay = val;
                this.RaisePropertyChanged(nameof(CastingDelay));
            }
        }
        /// <summary>
        /// Flips the sign by editing the text and sending it through the CastingDelay setter. "25"
        /// becomes "-25", which is stored as -25, and back again. With a delay of 0, "-0" parses to
        /// 0, so the flag toggles but the value does not change.
        /// </summary>
        public bool CastingDelayNegative
        {
            get => castingDelayNegative;
            set
            {
                if (value != castingDelayNegative)
                {
                    castingDelayNegative = value;
                    if (CastingDelay.StartsWith("-"))
                    {
                        CastingDelay = CastingDelay.Substring(1, CastingDelay.Length - 1);
                    }
                    else
                    {
                        CastingDelay = "-" + CastingDelay;
                    }
                    this.RaisePropertyChanged(nameof(CastingDelayNegative));
                }
            }
        }
        /// <summary>
        /// Empty or unparsable text stores 0.
        /// </summary>
        public string GiveawayGoDoubles
        {
            get => userService.Preferences.GiveawayGoDoubles.ToString();
            set
            {
                int val = 0;
                if (!string.IsNullOrEmpty(value) && int.TryParse(value, out int valInt))
                {
                    val = valInt;
                }
                userService.Preferences.GiveawayGoDoubles = val;
                this.RaisePropertyChanged(nameof(GiveawayGoDoubles));
            }
        }
        public bool GOIgnoreFirmware
        {
            get => userService.Preferences.GOIgnoreFirmware;
            set
            {
                userService.Preferences.GOIgnoreFirmware = value;
                this.RaisePropertyChanged(nameof(GOIgnoreFirmware));
            }
        }
        public ReactiveCommand<Unit, Unit> CalibrateCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> SupportCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> LogoutCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> ConnectCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> ConnectGOCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> VolumeSliderDraggedCommand { get; private set; }
        public ReactiveCommand<string, Unit> HelpCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> ManageRecommendationsCommand { get; private set; }

        /// <summary>
        /// The slider works in hundredths of the system volume, so a system volume of 0.5 shows as
        /// 50. This also clears the flag that ManageRecommendations sets before it leaves for the
        /// questionnaire.
        /// </summary>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            volumeService.ButtonClicked += VolumeButton;
            VolumeSlider = volumeService.SystemVolume * 100;
            userService.SettingsQuestionnaire = false;
            base.OnNavigatedTo(parameters);
        }
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            // Detaches the handler attached in OnNavigatedTo, so volume buttons stop updating this
            // view model after leaving; the two must stay paired.
            volumeService.ButtonClicked -= VolumeButton;
            base.OnNavigatedFrom(parameters);
        }
        public async Task SupportTapped() => await NavigateAsync("SupportMenu");
        public async Task LogoutTapped()
        {
            // The filter state is cleared before the user select page opens.
            FilterService.Clear();
            await NavigateAsync("UserSelect");
        }
        public async Task ConnectGOTapped() => await NavigateAsync("GOConnect", new NavigationParameters { { "back", "Preferences" } });
        public async Task CalibrateTapped()
        {
            // Without a connected head unit, and when the device type is not LBGo, the user goes
            // to device selection first, with "Calibration" as the route to continue to. Otherwise
            // calibration opens directly.
            if (ApiClientBase.DeviceType != Galnovik.Api.Models.Workouts.DeviceType.LBGo && !headUnitService.HeadUnitTransport.Connected)
            {
                await NavigateAsync(
                "DeviceSelect",
                new NavigationParameters
                {
                { "layout", "calibrate"},
                { "route", "Calibration" },
                { "back", "Preferences" }
                });
            }
            else
            {
                await NavigateAsync(
                "Calibration",
                new NavigationParameters
                {
                { "layout", "calibrate"},
                { "route", "Preferences" }
                });
            }
        }

        /// <summary>
        /// On iOS the new level comes from the event args, which this handler expects to be
        /// VolumeChangedArgs; on other platforms the system volume is read again.
        /// </summary>
        private void VolumeButton(object sender, EventArgs args)
        {
            if (Device.RuntimePlatform == Device.iOS)
                VolumeSlider = ((VolumeChangedArgs)args).newValue * 100;
            else
                VolumeSlider = volumeService.SystemVolume * 100;
        }
        private void VolumeSliderDragged()
        {
            // Converts the slider back to the system scale: 50 becomes 0.5.
            volumeService.SystemVolume = volumeSlider / 100;
        }

        /// <summary>
        /// Taps on the logo disconnect a connected device, or otherwise open device selection with
        /// a route to come back to.
        /// </summary>
        private void Connect()
        {
            // The route is the last segment of the current navigation path; for "/Main/Filters",
            // route is "Filters" and the segment before it is "Main".
            var routes = NavigationService.GetNavigationUriPath().Split('/');
            var route = routes[routes.Length - 1];

            // The second argument is true when this tap starts a connection rather than a
            // disconnect.
            AnalyticsClient.LBLogoHit(route, !headUnitService.HeadUnitTransport.Connected);
            if (headUnitService.HeadUnitTransport.Connected)
            {
                // The loading flag blocks a second disconnect while one is running; the transport
                // is brought to idle before it is disconnected.
                if (!loading)
                {
                    loading = true;
                    Task.Run(async () =>
                    {
                        await headUnitService.HeadUnitTransport.Idle();
                        headUnitService.HeadUnitTransport.Disconnect();
                        loading = false;
                    });
                }
            }
            else if (ApiClientBase.DeviceType == Galnovik.Api.Models.Workouts.DeviceType.LBGo && headUnitService.GOTransport.Connected == 2) // Both
            {
                if (!loading)
                {
                    Task.Run(async () =>
                    {
                        loading = true;
                        // The left glove disconnects first. The loop polls every 300 ms until the
                        // count drops below 2, or 60000 ms (200 polls) pass, and only then
                        // disconnects the right glove.
                        headUnitService.GOTransport.Disconnect('L');
                        int timeout = 0;
                        while (headUnitService.GOTransport.Connected == 2 && timeout < 60000)
                        {
                            int delay = 300;
                            await Task.Delay(delay);
                            timeout = timeout + delay;
                        }
                        headUnitService.GOTransport.Disconnect('R');
                        loading = false;
                    });
                }
            }
            else if (route == "DeviceSelect")
            {
                // Already on device selection, so the tap does nothing.
                return;
            }
            else if (route == "Calibration")
            {
                // From calibration, device selection returns to Preferences instead of
                // Calibration.
                NavigateAsync("DeviceSelect", new NavigationParameters { { "route", "Preferences" } });
            }
            else if (route == "Filters")
            {
                // From filters, the return route is the page before Filters in the path.
                NavigateAsync("DeviceSelect", new NavigationParameters { { "route", routes[routes.Length - 2] } });
            }
            else
            {
                NavigateAsync("DeviceSelect", new NavigationParameters { { "route", route } });
            }
        }

        /// <summary>
        /// Only the "CastingDelay" topic shows an alert; any other topic returns without showing
        /// anything.
        /// </summary>
        private async Task ShowHelpPopup(string helpTopic)
        {
            switch (helpTopic)
            {
                case "CastingDelay":
                    {
                        await Application.Current.MainPage.DisplayAlert(string.Empty, "As delay INCREASES, the runway lights get LATER than the audio.\n\nIf you want a negative delay and it's not cooperating, enter a positive number and then check the checkbox.\n\nThis delay is NOT conditional; e.g. it is applied whether you're casting or not.", "OK");
                        break;
                    }
                default:
                    break;
            }
        }

        private async Task ManageRecommendations()
        {
            // The flag is set before navigating and cleared again by OnNavigatedTo when this page
            // is shown.
            userService.SettingsQuestionnaire = true;
            await NavigateAsync("Questionnaire_Genre");
        }
    }
}
