using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Galnovik.Services.User.Authentication;
using Galnovik.Services;
using Galnovik.Services.Content;
using Galnovik.Services.HeadUnit;
using Microsoft.Extensions.DependencyInjection;
using IUserService = Galnovik.Services.User.IUserService;
using Plugin.BluetoothLE.Simulated;
using Prism.Ioc;
using velreza.Controls;
using velreza.DeepLinking;
using velreza.Droid;
using velreza.Infrastructure;
using velreza.Tests.App;
using velreza.ViewModels;
using velreza.Views;
using Xamarin.Forms;
using Xunit;

namespace velreza.Tests.Jobs
{
    /// <summary>The device and settings jobs: pairing the head unit and the GO trackers, their firmware, preferences, the review prompt, calibration, support (J32–J39).</summary>
    [Collection("App")]
    public class DeviceTests : IDisposable
    {
        const string Password = "Punch-2024x";
        readonly AppHost host;
        string email;

        public DeviceTests(AppHost host)
        {
            this.host = host;
        }

        /// <summary>After each test (also one that failed midway): what it connected is disconnected, the simulated devices
        /// are as they came and the phone is back in the Galnovik world, as the next test expects.</summary>
        public void Dispose() => host.OnMain(() =>
        {
            var devices = Resolve<IBluetoothService>();
            if (devices.HeadUnitTransport.Connected)
                devices.HeadUnitTransport.Disconnect();
            devices.GOTransport.ConnectedLeft?.Disconnect();
            devices.GOTransport.ConnectedRight?.Disconnect();
            SimulatedDevices.HeadUnit.InRange = true;
            SimulatedDevices.HeadUnit.LateMs = 0;
            SimulatedDevices.HeadUnit.FirmwareVersion = SimulatedHeadUnit.LatestFirmware;
            SimulatedDevices.LeftGO.FirmwareVersion = SimulatedDevices.RightGO.FirmwareVersion = SimulatedGO.LatestFirmware;
            Resolve<IUserService>().PhoneSettings.LastWorld = Galnovik.Api.Models.Workouts.DeviceType.Minibox;
        }).Wait();

        /// <summary>A member signed up on the server, who has seen the welcome popup on another phone and is saved on this one, taps its profile on UserSelect; the app shows Home.</summary>
        async Task<Home> LogIn(string world = "Galnovik", JsonObject settings = null)
        {
            var name = "dev" + Guid.NewGuid().ToString("N").Substring(0, 8);
            email = name + "@example.com";
            using (var http = new HttpClient())
            {
                var api = Environment.GetEnvironmentVariable("GALNOVIK_API_URL");
                var signup = await (await http.PostAsJsonAsync(api + "/auth/signup", new { email, password = Password, displayName = name }))
                    .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonObject>();
                var login = await (await http.PostAsJsonAsync(api + "/auth/refresh", new { email, refreshToken = (string)signup["refresh"] })).Content.ReadFromJsonAsync<JsonObject>();
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)login["accessToken"]);
                settings ??= new JsonObject();
                settings["HasSeenWelcomePopup"] = true;
                settings["SavedTime"] = DateTime.UtcNow.ToString("o");
                (await http.PutAsJsonAsync(api + "/profiles/preferences", settings)).EnsureSuccessStatusCode();
                await new Galnovik.Services.User.Account().SaveUser(new UserAccount { Email = email, DisplayName = name, Refresh = (string)signup["refresh"] });
            }

            await host.Launch();
            var users = await host.WaitForPage<UserSelect>(p => PageText.Texts(p).Contains(name));
            await host.OnMain(() => Ui.Find<Picker>(users).SelectedItem = world);
            await host.OnMain(() => Ui.Tap(Ui.Find<UserSelectButton>(users, b => b.User.Email == email).FindByName<ImageButton>("userSelectButton")));
            return await host.WaitForPage<Home>();
        }

        /// <summary>The settings cog of a top-bar page opens Preferences.</summary>
        async Task<Preferences> OpenPreferences(Page page)
        {
            await host.OnMain(() => Ui.Tap(Ui.Find<Button>(page, b => b.Command == ((Infrastructure.TopBarViewModelBase)page.BindingContext).SettingsCommand)));
            return await host.WaitForPage<Preferences>();
        }

        static T Resolve<T>() => ContainerLocator.Container.Resolve<T>();

        /// <summary>Every element of the page, shown or not (the pad picture of DeviceSelect's first layout).</summary>
        static IEnumerable<Element> Tree(Element e) => new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(Tree));

        /// <summary>Taps the page's back button.</summary>
        Task Back(Page page) => host.OnMain(() => Ui.Tap(Ui.Find<Button>(page, b => b.Command == ((Infrastructure.GalnovikViewModelBase)page.BindingContext).BackCommand)));

        /// <summary>Taps Preferences' pair button (it shows the connection) and waits for it to show <paramref name="text"/>.</summary>
        async Task<Preferences> TapPair(Preferences preferences, string text, TimeSpan? timeout = null)
        {
            await host.OnMain(() => Ui.Tap(Ui.Find<Button>(preferences, b => b.Command == ((PreferencesViewModel)preferences.BindingContext).ConnectCommand)));
            return await host.WaitForPage<Preferences>(p => PageText.Texts(p).Contains(text), timeout ?? TimeSpan.FromSeconds(60));
        }

        /// <summary>J32: DeviceSelect shows the pad to punch; a unit out of reach never answers and the pairing fails after its
        /// timeout; in reach, the unit that punched the pad connects, its firmware and its serial's membership are checked (not
        /// premium) and the page goes on to the route it was opened for.</summary>
        [Fact]
        public async Task DeviceSelectPairsTheUnitThatPunchedTheShownPad()
        {
            var preferences = await OpenPreferences(await LogIn());
            SimulatedDevices.HeadUnit.InRange = false;
            await host.OnMain(() => Ui.TapText(preferences, "Pair Galnovik"));
            var select = await host.WaitForPage<DeviceSelect>();
            var vm = (DeviceSelectViewModel)select.BindingContext;
            Assert.Equal((LBHeadunit.DeviceImage)vm.PadToConnect, await host.OnMain(() => Tree(select).OfType<LBHeadunit>().First().CurrentImage));
            var failed = await host.WaitForDialog(TimeSpan.FromSeconds(40));
            Assert.Equal(("Bluetooth Error", "Connection failed, please try again."), (failed.Title, failed.Message));
            await host.Answer("OK");
            SimulatedDevices.HeadUnit.InRange = true;
            preferences = await host.WaitForPage<Preferences>(p => PageText.Texts(p).Contains("Pair Galnovik"));

            var account = Resolve<IUserService>().Account;
            preferences = await TapPair(preferences, "Galnovik Paired");
            Assert.Equal(SimulatedDevices.HeadUnit.SerialNumber, Resolve<IBluetoothService>().HeadUnitTransport.LastConnectedSerialNumber);
            Assert.False(account.Premium);

            await TapPair(preferences, "Pair Galnovik");
        }

        /// <summary>J34: an older unit opens FirmwareUpgrade; cancelling disconnects it; the update runs to 100 %, the unit
        /// restarts, is paired again and the app reads the server's version back from it.</summary>
        [Fact]
        public async Task FirmwareUpgradeUpdatesAnOlderUnit()
        {
            var preferences = await OpenPreferences(await LogIn());
            var headUnit = Resolve<IBluetoothService>().HeadUnitTransport;
            SimulatedDevices.HeadUnit.FirmwareVersion = new Version(2, 9, 5);
            await host.OnMain(() => Ui.TapText(preferences, "Pair Galnovik"));
            var upgrade = await host.WaitForPage<FirmwareUpgrade>(p => PageText.Texts(p).Contains("New: 2.9.8"), TimeSpan.FromSeconds(40));
            Assert.Contains("Current: 2.9.5", await host.Texts(upgrade));

            var vm = (FirmwareUpgradeViewModel)upgrade.BindingContext;
            await host.OnMain(() => Ui.TapText(upgrade, "OK"));
            await host.WaitUntil(() => vm.ProgressRatio > 0.1, () => "10 %");
            await host.OnMain(() => Ui.TapText(upgrade, "Cancel"));
            preferences = await host.WaitForPage<Preferences>(p => PageText.Texts(p).Contains("Pair Galnovik"));
            Assert.False(headUnit.Connected);
            Assert.Equal(new Version(2, 9, 5), SimulatedDevices.HeadUnit.FirmwareVersion);

            await host.OnMain(() => Ui.TapText(preferences, "Pair Galnovik"));
            upgrade = await host.WaitForPage<FirmwareUpgrade>(p => PageText.Texts(p).Contains("New: 2.9.8"), TimeSpan.FromSeconds(40));
            vm = (FirmwareUpgradeViewModel)upgrade.BindingContext;
            var shown = new List<string>();
            vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.ProgressPercentText)) shown.Add(vm.ProgressPercentText); };
            await host.OnMain(() => Ui.TapText(upgrade, "OK"));
            var workout = await host.WaitForPage<Workout>(timeout: TimeSpan.FromSeconds(120));
            Assert.Contains("100%", shown);
            Assert.True(headUnit.Connected);
            Assert.Equal("2.9.8", (await headUnit.GetLocalVersion()).Info.ToString());
        }

        /// <summary>GOConnect from Preferences in the Go world: the left tracker is scanned and connected, its strap step
        /// passed, and the page asks for the right one.</summary>
        async Task<GOConnect> ConnectTrackers(Preferences preferences)
        {
            await host.OnMain(() => Ui.Tap(Ui.Find<Button>(preferences, b => b.Command == ((PreferencesViewModel)preferences.BindingContext).ConnectGOCommand)));
            var connect = await host.WaitForPage<GOConnect>(p => PageText.Texts(p).Contains("LB Go (L) connected") && PageText.Texts(p).Contains("Continue"), TimeSpan.FromSeconds(40));
            await host.OnMain(() => Ui.TapText(connect, "Continue"));
            await host.WaitUntil(() => PageText.Texts(connect).Contains("Connect LB Go (R)"));
            return connect;
        }

        /// <summary>J33: in the Go world, GOConnect connects the left tracker, then the right, checks their firmware (current)
        /// and goes back to Preferences, which shows the pair and its battery.</summary>
        [Fact]
        public async Task GOConnectConnectsLeftThenRight()
        {
            var preferences = await OpenPreferences(await LogIn("Go"));
            var connect = await ConnectTrackers(preferences);
            await host.WaitUntil(() => PageText.Texts(connect).Contains("LB Go (R) connected") && PageText.Texts(connect).Contains("Continue"), () => "the right tracker", TimeSpan.FromSeconds(40));
            await host.OnMain(() => Ui.TapText(connect, "Continue"));
            preferences = await host.WaitForPage<Preferences>(p => PageText.Texts(p).Contains("LB Go Paired") && PageText.Texts(p).Contains("LB Go Battery: (L) 85% (R) 85%"));
            var go = Resolve<IBluetoothService>().GOTransport;
            Assert.Equal(("1.7.0", "1.7.0"), (go.ConnectedLeft.ParsedVersion.ToString(), go.ConnectedRight.ParsedVersion.ToString()));

            await TapPair(preferences, "Pair LB Go");
        }

        /// <summary>J35: trackers older than the server's firmware open GOFirmwareUpgrade after the right one connects; the
        /// update takes the left one, then the right, each through its bootloader's DFU sequence; both then run the new version.</summary>
        [Fact]
        public async Task GOFirmwareUpgradeUpdatesLeftThenRight()
        {
            SimulatedDevices.LeftGO.FirmwareVersion = SimulatedDevices.RightGO.FirmwareVersion = new Version(1, 6, 9);
            var preferences = await OpenPreferences(await LogIn("Go"));
            await ConnectTrackers(preferences);
            var upgrade = await host.WaitForPage<GOFirmwareUpgrade>(p => PageText.Texts(p).Contains("Current: 1.6.9") && PageText.Texts(p).Contains("New: 1.7.0"), TimeSpan.FromSeconds(40));
            var vm = (GOFirmwareUpgradeViewModel)upgrade.BindingContext;
            await host.OnMain(() => Ui.TapText(upgrade, "OK"));
            await host.WaitUntil(() => PageText.Texts(upgrade).Contains("Updating left sensor..."));
            await host.WaitUntil(() => PageText.Texts(upgrade).Contains("Updating right sensor..."), () => "the left sensor done", TimeSpan.FromSeconds(120));
            Assert.Equal(100, vm.ProgressLeft);
            await host.WaitUntil(() => PageText.Texts(upgrade).Contains("Sensors Successfully Updated!"), () => "the right sensor done", TimeSpan.FromSeconds(120));
            Assert.Equal(100, vm.ProgressRight);
            await host.WaitUntil(() => SimulatedDevices.LeftGO.FirmwareVersion == SimulatedGO.LatestFirmware && SimulatedDevices.RightGO.FirmwareVersion == SimulatedGO.LatestFirmware,
                () => "the trackers restarted on 1.7.0");

            // OK disconnects both and goes back to GOConnect; back from there to Preferences.
            await host.OnMain(() => Ui.TapText(upgrade, "OK"));
            var connect = await host.WaitForPage<GOConnect>();
            Assert.Equal(0, Resolve<IBluetoothService>().GOTransport.Connected);
            await Back(connect);
            await host.WaitForPage<Preferences>(p => PageText.Texts(p).Contains("Pair LB Go"));
        }

        /// <summary>The control beside the label showing <paramref name="text"/> (a setting's switch or entry).</summary>
        static T Beside<T>(Page page, string text) where T : Element => Ui.Find<T>(Ui.WithText(page, text).Parent);

        /// <summary>Taps what shows <paramref name="text"/> once its button is enabled.</summary>
        async Task TapWhenEnabled(Page page, string text)
        {
            await host.WaitUntil(() =>
            {
                IButtonController button = null;
                for (var e = Ui.WithText(page, text); e != null && button == null; e = e.Parent)
                    button = Ui.All(e).OfType<IButtonController>().FirstOrDefault();
                return button is VisualElement { IsEnabled: true } element
                    && (element.GetType().GetProperty("Command")?.GetValue(element) as System.Windows.Input.ICommand)?.CanExecute(element.GetType().GetProperty("CommandParameter")?.GetValue(element)) != false;
            }, () => $"\"{text}\" enabled");
            await host.OnMain(() => Ui.TapText(page, text));
        }

        /// <summary>The member's settings file as the server stored it.</summary>
        JsonObject StoredPreferences()
        {
            var store = host.Server.Services.GetRequiredService<GalnovikApi.Store>();
            lock (store)
                return JsonNode.Parse(store.UserByEmail(email).Prefs ?? "{}").AsObject();
        }

        /// <summary>J36: each setting is stored on the server (light punch also sends the light thresholds to the connected
        /// unit), the volume goes through the volume service, the unit connects and disconnects, the version is shown, and
        /// managing recommendations runs the questionnaire from Genre to Personalize and back to Preferences.</summary>
        [Fact]
        public async Task PreferencesStoresEachSetting()
        {
            var preferences = await OpenPreferences(await LogIn());
            Assert.Contains("Galnovik " + AppVersion.VersionNumber, await host.Texts(preferences));

            await host.OnMain(() =>
            {
                Beside<Switch>(preferences, "Southpaw").IsToggled = true;
                Beside<Switch>(preferences, "Countdown").IsToggled = false;
                Beside<Switch>(preferences, "LB Go Flash").IsToggled = true;
                Beside<Entry>(preferences, "Early Punch Window (ms)").Text = "120";
                Beside<Entry>(preferences, "Late Punch Window (ms)").Text = "60";
                Beside<Entry>(preferences, "Casting Delay (ms)").Text = "40";
                Beside<CheckBox>(preferences, "Negative Casting Delay").IsChecked = true;
                var volume = Ui.Find<Slider>(preferences);
                volume.Value = 60;
                ((ISliderController)volume).SendDragCompleted();
            });
            Assert.Equal(0.6f, Resolve<IVolumeService>().SystemVolume, 3);

            preferences = await TapPair(preferences, "Galnovik Paired");
            Assert.Equal(new byte[] { 30, 30, 30, 30, 30, 30 }, SimulatedDevices.HeadUnit.ForceThresholds);
            await host.OnMain(() => Beside<Switch>(preferences, "High Pad Sensitivity").IsToggled = true);
            await host.WaitUntil(() => SimulatedDevices.HeadUnit.ForceThresholds.All(x => x == 10), () => "the light thresholds on the unit");
            preferences = await TapPair(preferences, "Pair Galnovik");

            await host.WaitUntil(() =>
            {
                var stored = StoredPreferences();
                return (bool?)stored["Southpaw"] == true && (bool?)stored["CountIn"] == false && (bool?)stored["LightPunch"] == true && (bool?)stored["GOFlash"] == true
                    && (int?)stored["PRE_PUNCH_ALLOWANCE"] == 120 && (int?)stored["POST_PUNCH_ALLOWANCE"] == 60 && (int?)stored["CastingDelay"] == -40;
            }, () => "the settings on the server: " + StoredPreferences().ToJsonString());

            await host.OnMain(() => Ui.TapText(preferences, "Manage Recommendations"));
            var genre = await host.WaitForPage<Questionnaire_Genre>();
            await TapWhenEnabled(genre, "Hip Hop");
            await TapWhenEnabled(genre, "Continue");
            var experience = await host.WaitForPage<Questionnaire_Experience>();
            await TapWhenEnabled(experience, "I’ve boxed a few times, but I’m still a beginner.");
            await TapWhenEnabled(experience, "Continue");
            var plan = await host.WaitForPage<Questionnaire_UsePlan>();
            await TapWhenEnabled(plan, "2-3x per week");
            await TapWhenEnabled(plan, "Continue");
            var goals = await host.WaitForPage<Questionnaire_Goals>();
            await TapWhenEnabled(goals, "Have Fun");
            await TapWhenEnabled(goals, "Continue");
            var personalize = await host.WaitForPage<Questionnaire_Personalize>(timeout: TimeSpan.FromSeconds(40));
            await TapWhenEnabled(personalize, "Let's Go!");
            await host.WaitForPage<Preferences>();
        }

        /// <summary>J37: after a workout completed this session, Home asks "Enjoying Galnovik?" (the last prompt was over 90
        /// days ago); "No" asks how to improve, and the answer is posted as a support ticket with the unit's serial.</summary>
        [Fact]
        public async Task ReviewPromptAfterAWorkoutSendsFeedback()
        {
            var home = await LogIn(settings: new JsonObject { ["LastReviewPrompt"] = DateTime.UtcNow.AddDays(-100).ToString("o") });
            await host.WaitUntil(() => Ui.ItemView(home, d => d is ContentBucketItem i && i.Content.Name == "Opening Bell") != null, () => "Opening Bell on Home", TimeSpan.FromSeconds(60));
            await host.OnMain(() => Ui.Tap(Ui.Find<Button>(Ui.ItemView(home, d => d is ContentBucketItem i && i.Content.Name == "Opening Bell"))));
            var select = await host.WaitForPage<DifficultySelect>(p => PageText.Texts(p).Contains("Pair Galnovik"));
            await host.OnMain(() => Ui.TapText(select, "Pair Galnovik"));
            await host.WaitForPage<DeviceSelect>();
            select = await host.WaitForPage<DifficultySelect>(p => PageText.Texts(p).Contains("Start Workout"), TimeSpan.FromSeconds(60));
            await host.OnMain(() => Ui.TapText(select, "Start Workout"));
            await host.WaitForPage<Playback_PunchTracks>(null, TimeSpan.FromSeconds(60));
            var end = await host.WaitForPage<EndScreen>(null, TimeSpan.FromSeconds(90));
            Assert.True(Galnovik.PlaybackService.completedContentThisSession);

            await Back(end);
            home = await host.WaitForPage<Home>();
            var enjoying = await host.WaitForDialog();
            Assert.Equal("Enjoying Galnovik?", enjoying.Title);
            await host.Answer("No");
            var improve = await host.WaitForDialog();
            Assert.Equal("Please let us know how we can improve!", improve.Message);
            await host.Answer("Submit", "The lights lag behind the music.");
            Assert.Equal("Thanks for the feedback!", (await host.WaitForDialog()).Message);
            await host.Answer("OK");

            var store = host.Server.Services.GetRequiredService<GalnovikApi.Store>();
            JsonObject ticket = null;
            await host.WaitUntil(() => { lock (store) return (ticket = store.Db.Tickets.OfType<JsonObject>().LastOrDefault(t => (string)t["requester"]?["email"] == email)) != null; },
                () => "the ticket on the server");
            Assert.Equal("The lights lag behind the music.", (string)ticket["comment"]["body"]);
            Assert.Equal(SimulatedDevices.HeadUnit.SerialNumber, (int)ticket["custom_fields"][0]["value"]);
            await host.WaitUntil(() => StoredPreferences()["LastReviewPrompt"] is { } last && DateTime.UtcNow - (DateTime)last < TimeSpan.FromHours(1), () => "the prompt's time on the server");
        }

        /// <summary>J38 on the head unit: a link opens Calibration while the unit is connected; the unit's menu asks, the user
        /// accepts by punching its pad; ten punches on the beat, 120 ms late, store their median offset as the device delay;
        /// Restore Default sets it back to 0 and goes back to Preferences, so no late back reaches the next test.</summary>
        [Fact]
        public async Task CalibrationStoresTheHeadUnitsDelay()
        {
            await TapPair(await OpenPreferences(await LogIn()), "Galnovik Paired");
            SimulatedDevices.HeadUnit.LateMs = 120;
            await host.OnMain(() => AndroidDeepLinker.Instance.OnLinkReady(new DeepLinkInfo { Link = true, TargetScreen = "Calibration" }));
            var calibration = await host.WaitForPage<Calibration>(p => PageText.Texts(p).Contains("YES"));
            await host.WaitUntil(() => PageText.Texts(calibration).Contains("Punch to the beat!"), () => "the unit's accept");
            await host.WaitUntil(() => PageText.Texts(calibration).Contains("Ok"), () => "ten punches", TimeSpan.FromSeconds(40));
            await host.WaitUntil(() => (int?)StoredPreferences()["DeviceDelay"] is >= 115 and <= 150, () => "the delay on the server: " + StoredPreferences()["DeviceDelay"]);

            await host.OnMain(() => Ui.TapText(calibration, "Restore Default"));
            await host.WaitUntil(() => (int?)StoredPreferences()["DeviceDelay"] == 0, () => "the default delay on the server");
            await host.WaitForPage<Preferences>();
        }

        /// <summary>J38 on GO: Calibration_GO plays the beat; ten taps 100 ms after it store their median offset as the audio
        /// delay; Restore Defaults sets it back to 0.</summary>
        [Fact]
        public async Task Calibration_GOStoresTheAudioDelay()
        {
            var preferences = await OpenPreferences(await LogIn("Go"));
            await host.OnMain(() => Ui.TapText(preferences, "Calibrate"));
            var calibration = await host.WaitForPage<Calibration_GO>();
            var target = await host.OnMain(() => Ui.Find<Element>(calibration, e => e.GetType().GetProperty("Command")?.GetValue(e) == ((Calibration_GOViewModel)calibration.BindingContext).TapCommand));
            var player = Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.Current;
            var lastBeat = -1;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // The user taps each beat 100 to 160 ms after hearing it.
            while (!await host.OnMain(() =>
            {
                var ms = (int)(player.CurrentPosition * 1000);
                if (ms / 750 > lastBeat && ms % 750 is >= 100 and < 160)
                {
                    lastBeat = ms / 750;
                    Ui.Tap(target);
                }
                return PageText.Texts(calibration).Contains("You're calibrated!");
            }))
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "ten taps on the beat");
                await Task.Delay(5);
            }
            await host.WaitUntil(() => (int?)StoredPreferences()["AudioDelay"] is >= 100 and < 160, () => "the delay on the server: " + StoredPreferences()["AudioDelay"]);

            await host.OnMain(() => Ui.TapText(calibration, "Restore Defaults"));
            await host.WaitUntil(() => (int?)StoredPreferences()["AudioDelay"] == 0 && PageText.Texts(calibration).Contains("Defaults restored"));
            await host.OnMain(() => Ui.TapText(calibration, "OK"));
            await host.WaitForPage<Preferences>();
        }

        /// <summary>J39: each link of SupportMenu opens the browser at its page.</summary>
        [Fact]
        public async Task SupportMenuOpensEachLink()
        {
            var preferences = await OpenPreferences(await LogIn());
            await host.OnMain(() => Ui.TapText(preferences, "Support"));
            var support = await host.WaitForPage<SupportMenu>();
            var console = Console.Out;
            var output = new System.IO.StringWriter();
            Console.SetOut(System.IO.TextWriter.Synchronized(output));
            try
            {
                foreach (var (link, url) in new[]
                {
                    ("Setting up Your Galnovik", "https://support.vendor.example/hc/en-us/sections/360013024231-Setting-up-Your-Device"),
                    ("Preparing for Your First Workout", "https://support.vendor.example/hc/en-us/sections/360013024551-Preparing-for-Your-First-Workout"),
                    ("Caring for Your Galnovik", "https://support.vendor.example/hc/en-us/articles/360058916552-Caring-for-Your-Device"),
                    ("Accessories", "https://shop.vendor.example/collections/accessories"),
                    ("Submit a Request", "https://support.vendor.example/hc/en-us/requests/new"),
                })
                {
                    await host.OnMain(() => Ui.TapText(support, link));
                    await host.WaitUntil(() => output.ToString().Contains("Browser: " + url + Environment.NewLine), () => url);
                }
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
