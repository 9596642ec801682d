/*
 * Drives the running app with one xUnit test that opens every registered page and collects all
 * problems into a single failure list instead of stopping at the first. It creates a rival account
 * over the HTTP API and signs a new member up through the UI. The rival then sends a match, and
 * pages are reached either by taps on the UI or through the showing view model's navigation
 * wrapper. After each navigation, Shows waits for the new page, checks the bound view model's type
 * name, then drains exceptions caught from the Android raiser and any new error alerts. The
 * finally block switches simulated devices, the saved world and the transports back whatever point
 * the walk reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Android.Runtime;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services.Content;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.User;
using Plugin.BluetoothLE.Simulated;
using Prism.Ioc;
using Prism.Navigation;
using velreza.Controls;
using velreza.ExceptionHandling;
using velreza.Infrastructure;
using velreza.Tests.App;
using velreza.ViewModels;
using velreza.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace velreza.Tests.Jobs
{
    /// <summary>Every registered page opens through navigation from the program's start, with its view model bound and no exception.</summary>
    [Collection("App")]
    public class PagesTests
    {
        /// <summary>
        /// Shared by the rival's account and the member's account.
        /// </summary>
        const string Password = "Punch-2024x";
        /// <summary>
        /// Used for waits that include playing a track to its end, pairing, or a firmware update.
        /// </summary>
        static readonly TimeSpan Play = TimeSpan.FromSeconds(90);
        /// <summary>
        /// Read again on each access. If the variable is unset, the request URIs start with "/auth"
        /// and the like, with no host.
        /// </summary>
        static string Api => Environment.GetEnvironmentVariable("GALNOVIK_API_URL");
        readonly AppHost host;
        /// <summary>
        /// Every check adds a line here instead of asserting, so one run reports all broken pages
        /// together.
        /// </summary>
        readonly List<string> failures = new List<string>();
        /// <summary>
        /// Filled by the raiser handler, which may run on another thread, so every access takes a
        /// lock on the list.
        /// </summary>
        readonly List<Exception> crashes = new List<Exception>();
        /// <summary>
        /// Snapshot of the alerts pending when the test starts, so alerts already up are not blamed
        /// on a page.
        /// </summary>
        List<PendingDialog> earlier;

        public PagesTests(AppHost host)
        {
            this.host = host;
        }

        /// <summary>
        /// Resolved from Prism's container on every access rather than cached.
        /// </summary>
        static IBluetoothService Devices => ContainerLocator.Container.Resolve<IBluetoothService>();

        /// <summary>Waits for <paramref name="page"/> to show (a new page, not <paramref name="from"/>) and checks its view model and that no exception reached the app's handlers.</summary>
        async Task<Page> Shows(string page, string viewModel = null, Page from = null, TimeSpan? timeout = null)
        {
            Page shown = null;
            try
            {
                // Excluding from lets a page of the same type as the one left still count as new.
                // The match is on the exact type name, so "EndScreen" does not match
                // EndScreen_Freestyle.
                shown = await host.WaitForPage<Page>(p => p != from && p.GetType().Name == page, timeout ?? TimeSpan.FromSeconds(20));
                var bound = shown.BindingContext?.GetType().Name;
                // The default expectation appends "ViewModel", so Home must be bound to
                // HomeViewModel. Pages that share a view model pass its name in.
                if (bound != (viewModel ?? page + "ViewModel"))
                    failures.Add($"{page}: bound to {bound ?? "nothing"}");
            }
            catch (TimeoutException e)
            {
                // On a timeout shown stays null, and the crash and alert checks below still run.
                failures.Add($"{page}: {e.Message}");
            }
            // Gives exceptions thrown while the page appears half a second to reach the handler
            // before it is drained.
            await Task.Delay(500);
            lock (crashes)
            {
                // Every exception collected so far is attributed to this page, even if an earlier
                // tap raised it.
                failures.AddRange(crashes.Select(c => $"{page}: {c}"));
                crashes.Clear();
            }
            // The app's handlers (Rx's, the activity's) show this alert for an exception they took.
            foreach (var dialog in Dialogs.Pending.Where(d => d.Title == UnhandledException.ErrorTitle).Except(earlier))
            {
                failures.Add($"{page}: {dialog}");
                // Answering with the first button dismisses the alert, so the next steps are not
                // blocked behind it.
                await host.OnMain(() => dialog.Answer(dialog.Buttons[0]));
            }
            return shown;
        }

        /// <summary>Opens <paramref name="page"/> through the navigation wrapper of the showing page's view model, as its callers do.</summary>
        async Task<Page> Open(string page, NavigationParameters parameters = null, string viewModel = null, string shows = null)
        {
            // Captured before navigating, so that Shows ignores this instance and waits for the
            // next page.
            var from = await host.CurrentPage();
            // The cast requires the showing page's view model to derive from
            // GalnovikViewModelBase; otherwise InvalidCastException ends the walk.
            await host.OnMain(() => ((GalnovikViewModelBase)from.BindingContext).NavigateAsync(page, parameters));
            // shows lets the expected page differ from the route, as when DeviceSelect lands on
            // GOConnect in the Go world.
            var shown = await Shows(shows ?? page, viewModel, from);
            if (shown == null)
            {
                // The wrapper drops Prism's navigation result: it is asked again for the reason.
                var result = await host.OnMain(() => ContainerLocator.Container.Resolve<INavigationService>().NavigateAsync(shows ?? page, parameters, true, false));
                failures.Add($"{page}: {result.Exception}");
            }
            return shown;
        }

        /// <summary>
        /// From the start, a member signs up, then every registered page is opened, by the app's own path where it is
        /// short and otherwise through the navigation wrapper from the showing page's view model with its callers' parameters
        /// and state. Each shows with its view model bound and no exception reaching the main loop's handler or the app's alert.
        /// </summary>
        [Fact]
        public async Task EveryPageOpensThroughNavigation()
        {
            // Exceptions the main loop raises are added under the same lock that Shows uses to
            // drain them.
            EventHandler<RaiseThrowableEventArgs> crashed = (sender, e) => { lock (crashes) crashes.Add(e.Exception); };
            AndroidEnvironment.UnhandledExceptionRaiser += crashed;
            earlier = Dialogs.Pending.ToList();
            // The head unit stays off until the freestyle section switches it on.
            SimulatedDevices.HeadUnit.SwitchedOn = false;
            try
            {
                // WaitAsync turns a walk longer than ten minutes into TimeoutException. Any other
                // exception from the walk escapes, so the finally block runs and the assertion is
                // skipped.
                await Walk().WaitAsync(TimeSpan.FromMinutes(10));
            }
            catch (TimeoutException)
            {
                // The first eight texts of the page left showing tell where the walk stopped.
                failures.Add("the walk stopped: " + string.Join(" | ", (await host.Texts(await host.CurrentPage())).Take(8)));
            }
            finally
            {
                AndroidEnvironment.UnhandledExceptionRaiser -= crashed;
                SimulatedDevices.HeadUnit.SwitchedOn = true;
                // The walk lowers the firmware versions to force updates, so both are put back to
                // the latest.
                SimulatedDevices.HeadUnit.FirmwareVersion = SimulatedHeadUnit.LatestFirmware;
                SimulatedDevices.LeftGO.FirmwareVersion = SimulatedGO.LatestFirmware;
                await host.OnMain(() =>
                {
                    // The walk switches to the Go world, so the saved world is set back to Normal.
                    ContainerLocator.Container.Resolve<IUserService>().PhoneSettings.LastWorld = DeviceType.Normal;
                    if (Devices.HeadUnitTransport.Connected)
                        Devices.HeadUnitTransport.Disconnect();
                    Devices.GOTransport.Disconnect('L');
                    Devices.GOTransport.Disconnect('R');
                });
            }
            // One assertion lists every failure, one per line.
            Assert.True(failures.Count == 0, string.Join("\n", failures));
        }

        async Task Walk()
        {
            // A rival with a saved punch track, who sends this member a match.
            var rival = "rival" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var http = new HttpClient();
            var signup = await (await http.PostAsJsonAsync(Api + "/auth/signup", new { email = rival + "@example.com", password = Password, displayName = rival }))
                .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonObject>();
            // The refresh token from signup is exchanged for the access token and uuid used below.
            var token = await (await http.PostAsJsonAsync(Api + "/auth/refresh", new { email = rival + "@example.com", refreshToken = (string)signup["refresh"] }))
                .Content.ReadFromJsonAsync<JsonObject>();
            // Requests on this client from here on act as the rival.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token["accessToken"]);
            // Kept for PublicProfile near the end of the walk.
            var rivalUuid = (string)token["uuid"];

            // The member signs up on this phone.
            await host.Launch();
            Page users = await Shows("UserSelect");
            await host.WaitUntil(() => Ui.PageTo(users, "Add Profile"), () => "Add Profile");
            await host.OnMain(() => Ui.TapText(users, "Add Profile"));
            await host.WaitUntil(() => Ui.WithText(users, "SIGN UP") != null);
            await host.OnMain(() => Ui.TapText(users, "SIGN UP"));
            var signUp = await Shows("SignUp", from: users);
            var name = "pages" + Guid.NewGuid().ToString("N").Substring(0, 8);
            await host.OnMain(() =>
            {
                Ui.Type(signUp, "First Name", "Pat");
                Ui.Type(signUp, "Last Name", "Boxer");
                Ui.Type(signUp, "Username", name);
                Ui.Type(signUp, "Email", name + "@example.com");
                Ui.Type(signUp, "Password", Password);
            });
            // Sign Up is tapped only once the command's CanExecute turns true after the fields are
            // typed.
            var signUpCommand = ((SignUpViewModel)signUp.BindingContext).SignInCommand;
            await host.WaitUntil(() => ((System.Windows.Input.ICommand)signUpCommand).CanExecute(null), () => "Sign Up enabled");
            await host.OnMain(() => Ui.TapText(signUp, "Sign Up"));
            // A successful sign-up lands on the first questionnaire step.
            await Shows("Questionnaire_Location", from: signUp);
            // The member's uuid is read on the main thread; the rival's challenge below names it.
            var me = await host.OnMain(() => ContainerLocator.Container.Resolve<IUserService>().Account.CurrentUser.Uuid);

            // The rival's match for this member.
            var saved = await (await http.PostAsJsonAsync(Api + "/workouts/quickplay/101", new
            {
                completedAt = DateTime.UtcNow.ToString("o"), playTimeSeconds = 60, punchesThrown = 40, punchesHit = 30, percent = 75, score = 900,
                maxCombo = 10, difficulty = 0, deviceType = "HS3200",
            })).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonObject>();
            (await http.PostAsJsonAsync(Api + "/challenges/p2p", new { challengedUuid = me, challengerWorkoutId = (int)saved["workoutId"] })).EnsureSuccessStatusCode();

            // Each questionnaire step is opened in this order through its
            // "Questionnaire_"-prefixed route.
            foreach (var step in new[] { "ProfileImage", "DOB", "Gender", "Weight", "Genre", "Experience", "UsePlan", "Goals", "Status", "Personalize" })
                await Open("Questionnaire_" + step);
            await Open("Home");
            await Open("Profile");
            // The live profile view model is passed to EditProfile under the key
            // nameof(ProfileViewModel).
            var profile = await host.ViewModel<ProfileViewModel>();
            await Open("SetDailyPunchGoal", new NavigationParameters { { "dailyPunches", 1000 }, { "weeklyPunches", 7000 } });
            await Open("EditProfile", new NavigationParameters { { nameof(ProfileViewModel), profile } });
            await Open("EditProfilePicture");
            await Open("CropProfilePicture");
            await Open("Followers");
            await Open("Preferences");
            await Open("SupportMenu");
            await Open("ChooseNetwork");
            await Open("Login");
            await Open("ResetPassword", new NavigationParameters { { "Email", name + "@example.com" } });
            await Open("LoginError", new NavigationParameters { { "errorTitle", "Invalid Password" }, { "errorBody", "Please try again or reset your password." } });
            await Open("LegacyDeviceDetected");

            // The lists; Thumboxer: a track is picked and played to its end.
            var workout = await Open("Workout");
            await host.OnMain(() => Ui.TapText(workout, "TRAINER CLASSES"));
            await Shows("WorkoutSelect", from: workout);
            // The back button is looked up on whatever page is showing, here WorkoutSelect.
            await host.OnMain(() => Ui.Tap(Ui.Find<LBBackButton>(PageText.Showing(Application.Current))));
            workout = await Shows("Workout", timeout: TimeSpan.FromSeconds(20));
            await host.OnMain(() => Ui.TapText(workout, "THUMBOXER"));
            // The grid is bound to TrackSelectViewModel rather than one named after the page.
            var tracks = await Shows("TrackSelectGrid", nameof(TrackSelectViewModel), workout);
            await host.WaitUntil(() => Ui.ItemView(tracks, d => d is Content c && c.Name == "Jab Street") != null, () => "Jab Street listed");
            // The filter command is executed directly instead of through a tap.
            await host.OnMain(() => Ui.Find<ChipFilter>(tracks).FilterButtonCommand.Execute(null));
            await Shows("Filters", from: tracks);
            // Opened from the Filters page's view model, this yields the list page again; tracks
            // is replaced by it.
            tracks = await Open("TrackSelect", viewModel: nameof(TrackSelectViewModel));
            await host.WaitUntil(() => Ui.ItemView(tracks, d => d is Content c && c.Name == "Jab Street") != null, () => "Jab Street listed");
            await host.OnMain(() =>
            {
                var item = Ui.ItemView(tracks, d => d is Content c && c.Name == "Jab Street");
                // Taps the button whose CommandParameter is the track item itself, selecting that
                // track.
                Ui.Tap(Ui.Find<Button>(item, b => b.CommandParameter == item.BindingContext));
            });
            await host.WaitUntil(() => Ui.WithText(tracks, "Play 1 Track") != null);
            await host.OnMain(() => Ui.TapText(tracks, "Play 1 Track"));
            var select = await Shows("DifficultySelect", from: tracks);
            // The leaderboard and the blocker are each opened from DifficultySelect and left
            // again, so select is refreshed to the page shown on return.
            var leaderboard = await Open("InDepthLeaderboard");
            await host.OnMain(() => Ui.Tap(Ui.Find<LBBackButton>(leaderboard)));
            select = await Shows("DifficultySelect", from: leaderboard);
            var blocker = await Open("PremiumBlocker");
            await host.OnMain(() => Ui.TapText(blocker, "OK"));
            select = await Shows("DifficultySelect", from: blocker);
            await host.WaitUntil(() => Ui.WithText(select, "Start Workout") != null, () => "Start Workout");
            await host.OnMain(() => Ui.TapText(select, "Start Workout"));
            await Shows("Playback_Thumboxer", from: select);
            // No tap ends this playback; EndScreen must appear within Play.
            await Shows("EndScreen", timeout: Play);
            await Open("CreateMatch");
            await Open("EndScreenFirst", viewModel: nameof(EndScreenViewModel));

            // The head unit: freestyle pairs it through DeviceSelect (a firmware update first), then plays.
            SimulatedDevices.HeadUnit.FirmwareVersion = new Version(2, 9, 0);
            SimulatedDevices.HeadUnit.SwitchedOn = true;
            workout = await Open("Workout");
            await host.OnMain(() => Ui.TapText(workout, "FREESTYLE"));
            await Shows("DeviceSelect", from: workout);
            await Shows("FirmwareUpgrade", timeout: Play);
            // Restored after the upgrade page shows, so the device reports the latest version from
            // then on.
            SimulatedDevices.HeadUnit.FirmwareVersion = SimulatedHeadUnit.LatestFirmware;
            var freestyle = await Open("Playback_Freestyle");
            // Stopwatch mode is picked, then END WORKOUT ends it by hand.
            await host.OnMain(() => Ui.TapText(freestyle, "STOPWATCH"));
            await host.WaitUntil(() => Ui.WithText(freestyle, "END WORKOUT") != null, () => "END WORKOUT");
            await host.OnMain(() => Ui.TapText(freestyle, "END WORKOUT"));
            await Shows("EndScreen_Freestyle", nameof(EndScreenViewModel), freestyle);
            await Open("Calibration", new NavigationParameters { { "layout", "calibrate" }, { "route", "Preferences" } });
            await PlayAndExit("PUNCH TRACKS", "Opening Bell", "Playback_PunchTracks");
            var end = await host.CurrentPage();
            // The share command is found by reference on the end screen's view model and tapped
            // there.
            await TapCommand(end, ((EndScreenViewModel)end.BindingContext).ShareToSocialCommand, "the share button");
            await Shows("PersonalProgress", from: end);
            await PlayAndExit("TRAINER CLASSES", "Fundamentals Flow", "Playback_Video");

            // The Go world: the member picks it on UserSelect and logs in again; the trackers pair through GOConnect (a firmware update first).
            users = await Open("UserSelect");
            // Picking Go lists the member's profile again; tapping the name logs in within that
            // world.
            await host.OnMain(() => Ui.Find<Picker>(users).SelectedItem = "Go");
            await host.WaitUntil(() => Ui.PageTo(users, name), () => name);
            await host.OnMain(() => Ui.TapText(users, name));
            await Shows("Home", from: users, timeout: AppHost.DefaultTimeout);
            // A left tracker below the latest firmware makes GOConnect's Continue lead to
            // GOFirmwareUpgrade.
            SimulatedDevices.LeftGO.FirmwareVersion = new Version(1, 6, 0);
            var connect = await Open("DeviceSelect", new NavigationParameters { { "route", "Preferences" } }, shows: "GOConnect");
            await host.WaitUntil(() => Ui.WithText(connect, "Continue") != null, () => "the left tracker connected", Play);
            await host.OnMain(() => Ui.TapText(connect, "Continue"));
            await Shows("GOFirmwareUpgrade", from: connect, timeout: Play);
            SimulatedDevices.LeftGO.FirmwareVersion = SimulatedGO.LatestFirmware;
            await Open("Calibration", new NavigationParameters { { "layout", "calibrate" }, { "route", "Preferences" } }, shows: "Calibration_GO");
            await PlayAndExit("PUNCH TRACKS", "Opening Bell", "Playback_GO");
            await PlayAndExit("TRAINER CLASSES", "Fundamentals Flow", "Playback_GO_Video");

            // Public profiles and the community challenges.
            PublicProfileViewModel.UUID = rivalUuid;
            await Open("PublicProfile");
            await Open("CommunityChallengeHistory");
            var hub = await Open("ChallengesHub");
            var hubVm = (ChallengesHubViewModel)hub.BindingContext;
            // Both lists must load; the match comes from the rival's challenge posted earlier.
            await host.WaitUntil(() => hubVm.CommunityChallenges.Count > 0 && hubVm.Matches.Count > 0, () => "the challenges and the rival's match");
            // Taps the first item whose data type is named CommunityChallenge.
            await host.OnMain(() => Ui.Tap(Ui.ItemView(hub, d => d.GetType().Name == "CommunityChallenge")));
            var description = await Shows("CommunityChallengeDescription", from: hub);
            // Back releases the challenge's round, so later workouts don't count for it.
            await host.OnMain(() => Ui.Tap(Ui.Find<LBBackButton>(description)));
            // Waits until the same hub instance shows again.
            await host.WaitForPage<ChallengesHub>(p => p == hub);
            await host.OnMain(() => Ui.TapText(hub, "View Match"));
            var preplay = await Shows("MatchPreplay", viewModel: nameof(MatchPreplayViewModel), from: hub);
            // Back drops the match, as the user declining to play it now.
            await host.OnMain(() => Ui.Tap(Ui.Find<LBBackButton>(preplay)));
            await host.WaitForPage<ChallengesHub>(p => p == hub);

            users = await Open("UserSelect");
            // The picker is set back to the Galnovik world; the finally block also saves Normal as
            // the last world.
            await host.OnMain(() => Ui.Find<Picker>(users).SelectedItem = "Galnovik");
        }

        /// <summary>Waits for the visible element that runs <paramref name="command"/> (a button, or a view's tap gesture) and taps it.</summary>
        async Task TapCommand(Page page, object command, string what)
        {
            Element target = null;
            // target is assigned inside the predicate, so the element found by the wait is the one
            // tapped. Commands are compared by reference.
            await host.WaitUntil(() => (target = Ui.All(page).FirstOrDefault(e => e is Button b && b.Command == command
                || e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any(t => t.Command == command))) != null, () => what);
            await host.OnMain(() => Ui.Tap(target));
        }

        /// <summary>From the Workout hub, picks <paramref name="item"/> under <paramref name="tile"/>, starts it on DifficultySelect, and exits its playback page to EndScreen.</summary>
        async Task PlayAndExit(string tile, string item, string playback)
        {
            var workout = await Open("Workout");
            await host.OnMain(() => Ui.TapText(workout, tile));
            // The list page is found by the item's text rather than its type, since each tile
            // opens a different list page.
            var list = await host.WaitForPage<Page>(p => p != workout && Ui.WithText(p, item) != null);
            await host.OnMain(() => Ui.TapText(list, item));
            // Only the track grid needs the selection confirmed with "Play 1 Track"; other lists
            // go straight to DifficultySelect.
            if (list is TrackSelectGrid)
            {
                await host.WaitUntil(() => Ui.WithText(list, "Play 1 Track") != null, () => "Play 1 Track");
                await host.OnMain(() => Ui.TapText(list, "Play 1 Track"));
            }
            var select = await Shows("DifficultySelect", from: list);
            await host.WaitUntil(() => Ui.WithText(select, "Start Workout") != null, () => "Start Workout");
            await host.OnMain(() => Ui.TapText(select, "Start Workout"));
            var playing = await Shows(playback, from: select, timeout: Play);
            // A tap on the screen brings up the overlay where the pause button follows it; the user pauses.
            var overlay = await host.OnMain(() => Ui.Find<TapOverlay>(playing));
            await host.OnMain(() =>
            {
                // If the pause button is not showing yet, a tap on tapButton brings up the overlay
                // with it.
                if (Ui.Find<Button>(overlay.FindByName<Element>("pauseButton")) == null)
                    Ui.Tap(overlay.FindByName<Element>("tapButton"));
            });
            await host.WaitUntil(() => Ui.Find<Button>(overlay.FindByName<Element>("pauseButton")) != null, () => "the pause button");
            await host.OnMain(() => Ui.Tap(Ui.Find<Button>(overlay.FindByName<Element>("pauseButton"))));
            // The paused overlay shows the exit button (the top bar's or the overlay's), bound to the page's ExitCommand.
            await TapCommand(playing, playing.BindingContext.GetType().GetProperty("ExitCommand").GetValue(playing.BindingContext), "the exit button");
            // Exiting must reach EndScreen within Play.
            await Shows("EndScreen", from: playing, timeout: Play);
        }
    }
}
