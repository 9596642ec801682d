using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Galnovik.Services.Content;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.User;
using Galnovik.Services.User.Authentication;
using GalnovikApi;
using Plugin.BluetoothLE.Simulated;
using Prism.Ioc;
using velreza.Controls;
using velreza.Infrastructure;
using velreza.Tests.App;
using velreza.ViewModels;
using velreza.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace velreza.Tests.Jobs
{
    /// <summary>The jobs that cut across the app: deep links, forced update, going back, lost connections.</summary>
    [Collection("App")]
    public class CrossCuttingTests
    {
        static readonly TimeSpan Play = TimeSpan.FromSeconds(90);
        readonly AppHost host;

        public CrossCuttingTests(AppHost host)
        {
            this.host = host;
        }

        /// <summary>A user who signed in on this phone before: signed up on the server, saved first on the phone.</summary>
        async Task<(string Name, string Email)> SavedUser()
        {
            var name = "cross" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var email = name + "@example.com";
            using var http = new HttpClient();
            var response = await http.PostAsJsonAsync(host.Server.Urls.First() + GalnovikServer.Base + "/auth/signup",
                new { email, displayName = name, password = "Punch-Hard-42", firstName = "Cross", lastName = "Cutting", acceptsMarketing = false });
            var refresh = (await response.Content.ReadFromJsonAsync<System.Text.Json.Nodes.JsonObject>())["refresh"].ToString();
            await new Account().SaveUser(new UserAccount { Email = email, DisplayName = name, Refresh = refresh });
            return (name, email);
        }

        /// <summary>Opens the app from a link, as Android starts it: the link's query names the screen and what it shows.</summary>
        Task OpenLink(string query) => host.Launch("velreza://open?" + query);

        /// <summary>J40: the app opened without a link lets the user tap a profile; opened from a link, it logs
        /// the first saved user in and opens its screen: a track's preplay, a game type's list, a community challenge
        /// (an unknown one opens the challenges hub).</summary>
        [Fact]
        public async Task DeepLinkLogsInFirstSavedUserAndOpensTarget()
        {
            var (_, email) = await SavedUser();
            await host.Launch();
            await host.WaitForPage<UserSelect>(p => !((UserSelectViewModel)p.BindingContext).DeepLinkBlocker);

            await OpenLink("TargetScreen=Preplay&ContentId=102&GameType=Rounds");
            await host.WaitForPage<DifficultySelect>(p => PageText.Texts(p).Contains("Jab Street"));
            Assert.Equal(email, await host.OnMain(() => ContainerLocator.Container.Resolve<IUserService>().Account.CurrentUser.Email));

            await OpenLink("TargetScreen=ContentSelect&GameType=Rounds");
            await host.WaitForPage<TopBarPageBase>(p => p is TrackSelect || p is TrackSelectGrid);

            await OpenLink("TargetScreen=CommunityChallengeDescription&ChallengeId=1");
            await Back(await host.WaitForPage<CommunityChallengeDescription>(p => PageText.Texts(p).Contains("Two-Track Round")));
            await host.WaitForPage<UserSelect>();

            await OpenLink("TargetScreen=CommunityChallengeDescription&ChallengeId=999");
            await host.WaitForPage<ChallengesHub>();
        }

        /// <summary>J41: when the server names a newer app version, logging in with a saved profile stops at the
        /// "App Update Required" alert; a token refresh later in the session shows it too and returns to UserSelect.</summary>
        [Fact]
        public async Task ForcedUpdateStopsLoginAndTokenRefresh()
        {
            var (name, email) = await SavedUser();
            try
            {
                GalnovikServer.SetAppVersion(host.Server, "999_0_0 (1)");
                await host.Launch();
                var users = await host.WaitForPage<UserSelect>();
                await host.WaitUntil(() => Ui.PageTo(users, name), () => name);
                await host.OnMain(() => Ui.TapText(users, name));
                Assert.Equal("App Update Required", (await host.WaitForDialog()).Title);
                await host.Answer("View In Store");
                await host.WaitUntil(() => Dialogs.Pending.Count == 0 && PageText.Showing(Application.Current) == users, () => "UserSelect, with no dialog");

                GalnovikServer.SetAppVersion(host.Server, "1_0_0 (1)");
                await host.Launch();
                users = await host.WaitForPage<UserSelect>(p => PageText.Texts(p).Contains(name));
                await host.OnMain(() => Ui.TapText(users, name));
                var home = await host.WaitForPage<Home>();
                await host.WaitUntil(() => ((HomeViewModel)home.BindingContext).ShowWelcomePopup, () => "the welcome popup");
                GalnovikServer.SetAppVersion(host.Server, "999_0_0 (1)");
                GalnovikServer.ExpireAccessTokens(host.Server, email);
                await host.OnMain(() => Ui.TapText(home, "CHALLENGES"));
                Assert.Equal("App Update Required", (await host.WaitForDialog()).Title);
                await host.Answer("View In Store");
                await host.WaitUntil(() => Dialogs.Pending.Count == 0 && PageText.Showing(Application.Current) is UserSelect, () => "UserSelect, with no dialog");
            }
            finally
            {
                GalnovikServer.SetAppVersion(host.Server, "1_0_0 (1)");
            }
        }

        /// <summary>Logs the saved profile in from UserSelect; the app opens on Home, whose welcome popup is put off.</summary>
        async Task<Home> LogIn(string name)
        {
            await host.Launch();
            var users = await host.WaitForPage<UserSelect>();
            await host.WaitUntil(() => Ui.PageTo(users, name), () => name);
            await host.OnMain(() => Ui.TapText(users, name));
            var home = await host.WaitForPage<Home>();
            var vm = (HomeViewModel)home.BindingContext;
            await host.WaitUntil(() => vm.ShowWelcomePopup, () => "the welcome popup");
            await host.OnMain(() => Ui.TapText(home, "Complete Later"));
            await host.WaitUntil(() => PageText.Texts(home).Contains("Are you sure?"));
            await host.OnMain(() => Ui.TapText(home, "Yes, leave questionnaire"));
            await host.WaitUntil(() => !vm.ShowWelcomePopup);
            return home;
        }

        /// <summary>From Home: a punch track's tile, then the head unit paired from DifficultySelect, which can start it.</summary>
        async Task<DifficultySelect> PairForTrack(Home home)
        {
            await host.WaitUntil(() => Ui.ItemView(home, d => d is ContentBucketItem i && i.Content.Name == "Opening Bell") != null, () => "Opening Bell on Home", Play);
            await host.OnMain(() => Ui.Tap(Ui.Find<Button>(Ui.ItemView(home, d => d is ContentBucketItem i && i.Content.Name == "Opening Bell"))));
            var select = await host.WaitForPage<DifficultySelect>(p => PageText.Texts(p).Contains("Pair Galnovik"));
            await host.OnMain(() => Ui.TapText(select, "Pair Galnovik"));
            await host.WaitForPage<DeviceSelect>();
            return await host.WaitForPage<DifficultySelect>(p => PageText.Texts(p).Contains("Start Workout"), Play);
        }

        /// <summary>Taps the back arrow of a page's top bar.</summary>
        Task Back(Page page) => host.OnMain(() => Ui.Tap(Ui.Find<Button>(Ui.Find<LBBackButton>(page))));

        /// <summary>J42: the back arrow follows the app's back stack: from ChooseNetwork to UserSelect, whose list then
        /// shows though offline (the parameter reaches it); from Preferences to DifficultySelect, a page back usually
        /// skips; from the end screen past the playback, device and difficulty pages to Home.</summary>
        [Fact]
        public async Task BackFollowsTheStackAndSkipsPlaybackPages()
        {
            var (name, _) = await SavedUser();
            try
            {
                Environment.SetEnvironmentVariable("VELREZA_NETWORK", "none");
                await host.Launch();
                await Back(await host.WaitForPage<ChooseNetwork>());
                await host.WaitForPage<UserSelect>(p => PageText.Texts(p).Contains(name));
                Environment.SetEnvironmentVariable("VELREZA_NETWORK", null);

                var select = await PairForTrack(await LogIn(name));
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(select, b => b.Command == ((TopBarViewModelBase)select.BindingContext).SettingsCommand)));
                await Back(await host.WaitForPage<Views.Preferences>());
                select = await host.WaitForPage<DifficultySelect>();
                await host.OnMain(() => Ui.TapText(select, "Start Workout"));
                await Back(await host.WaitForPage<EndScreen>(null, Play));
                await host.WaitForPage<Home>();
                // After a workout Home asks for a review: answered, so no dialog is left open.
                Assert.Equal("Enjoying Galnovik?", (await host.WaitForDialog()).Title);
                await host.Answer("Yes");
            }
            finally
            {
                Environment.SetEnvironmentVariable("VELREZA_NETWORK", null);
                await host.OnMain(() => ContainerLocator.Container.Resolve<IBluetoothService>().HeadUnitTransport.Disconnect());
            }
        }

        /// <summary>J43: mid-workout, losing the internet pauses it with the app's alert, and the head unit switched off
        /// ends it with the "Disconnected" alert, whose Reconnect opens DeviceSelect; an exception nothing catches on the
        /// main loop brings the support alert (ExceptionHandler_Droid).</summary>
        [Fact]
        public async Task LostDeviceInternetOrExceptionShowTheAppsAlerts()
        {
            var (name, _) = await SavedUser();
            try
            {
                var select = await PairForTrack(await LogIn(name));
                await host.OnMain(() => Ui.TapText(select, "Start Workout"));
                var playing = await host.WaitForPage<Playback_PunchTracks>(null, Play);
                var vm = (Playback_PunchTracksViewModel)playing.BindingContext;
                await host.WaitUntil(() => vm.PunchCount >= 1, () => "a punch scored", Play);

                Environment.SetEnvironmentVariable("VELREZA_NETWORK", "none");
                Assert.Equal("No Internet", (await host.WaitForDialog()).Title);
                await host.Answer("Ok");
                Assert.True(vm.IsPaused);
                Environment.SetEnvironmentVariable("VELREZA_NETWORK", null);
                await host.OnMain(() => Ui.Tap(Ui.Find<TapOverlay>(playing).FindByName<Element>("pauseButton")));
                await host.WaitUntil(() => !vm.IsPaused);

                SimulatedDevices.HeadUnit.SwitchedOn = false;
                await host.WaitForPage<EndScreen>(null, Play);
                var disconnected = await host.WaitForDialog();
                Assert.Equal(("Galnovik Disconnected", "Reconnect"), (disconnected.Title, disconnected.Buttons.Single()));
                await host.Answer("Reconnect");
                await Back(await host.WaitForPage<DeviceSelect>());
                select = await host.WaitForPage<DifficultySelect>();

                new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(() => throw new InvalidOperationException("nothing catches this"));
                Assert.Equal("Something Went Wrong...", (await host.WaitForDialog()).Title);
                await host.Answer("OK");
                await host.WaitUntil(() => Dialogs.Pending.Count == 0 && PageText.Showing(Application.Current) == select, () => "DifficultySelect, with no dialog");
            }
            finally
            {
                Environment.SetEnvironmentVariable("VELREZA_NETWORK", null);
                SimulatedDevices.HeadUnit.SwitchedOn = true;
            }
        }
    }
}
