using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Input;
using Galnovik.Services.Content;
using Galnovik.Services.HeadUnit;
using Microsoft.Extensions.DependencyInjection;
using Plugin.BluetoothLE.Simulated;
using Plugin.SimpleAudioPlayer;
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
    /// <summary>Home, the Workout hub, track and workout lists, filters and sorting, DifficultySelect (J11–J15).</summary>
    [Collection("App")]
    public class ContentTests
    {
        const string Password = "Punch-2024x";
        readonly AppHost host;

        public ContentTests(AppHost host)
        {
            this.host = host;
        }

        static string Api => Environment.GetEnvironmentVariable("GALNOVIK_API_URL");

        /// <summary>A member of the server (signed up there, not on this phone); gives the e-mail.</summary>
        static async Task<string> Member()
        {
            var name = "cnt" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var email = name + "@example.com";
            using var http = new HttpClient();
            (await http.PostAsJsonAsync(Api + "/auth/signup", new { email, password = Password, displayName = name })).EnsureSuccessStatusCode();
            return email;
        }

        /// <summary>The member played <paramref name="contentId"/> (workout kind <paramref name="kind"/>) earlier, on another phone.</summary>
        static async Task PlayedEarlier(string email, string kind, string contentId, int seconds, int difficulty)
        {
            using var http = new HttpClient();
            var login = await (await http.PostAsJsonAsync(Api + "/auth/login", new { email, password = Password })).Content.ReadFromJsonAsync<JsonObject>();
            var tokens = await (await http.PostAsJsonAsync(Api + "/auth/refresh", new { email, refreshToken = (string)login["refresh"] })).Content.ReadFromJsonAsync<JsonObject>();
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", (string)tokens["accessToken"]);
            (await http.PostAsJsonAsync($"{Api}/workouts/{kind}/{contentId}", new { playTimeSeconds = seconds, punchesThrown = 20, punchesHit = 15, percent = 75, score = 900, difficulty }))
                .EnsureSuccessStatusCode();
        }

        /// <summary>A new member logs in (see the other overload).</summary>
        async Task<(Home Page, string Email)> LogIn(bool putOffWelcome = true)
        {
            var email = await Member();
            return (await LogIn(email, putOffWelcome), email);
        }

        /// <summary>The member logs in through UserSelect and Login, as a returning user; the app opens on Home,
        /// where the member puts off the welcome popup (unless <paramref name="putOffWelcome"/> is false).</summary>
        async Task<Home> LogIn(string email, bool putOffWelcome = true)
        {
            var login = await AddProfile<Login>("LOG IN");
            await host.OnMain(() =>
            {
                Ui.Type(login, "Email", email);
                Ui.Type(login, "Password", Password);
            });
            await host.WaitUntil(() => ((ICommand)((LoginViewModel)login.BindingContext).SignInCommand).CanExecute(null));
            await host.OnMain(() => Ui.TapText(login, "Log In"));
            var home = await host.WaitForPage<Home>();
            if (putOffWelcome)
                await PutOffWelcome(home);
            return home;
        }

        /// <summary>Opens the app and goes UserSelect → Add Profile → <paramref name="path"/> ("LOG IN" / "SIGN UP").</summary>
        async Task<TPage> AddProfile<TPage>(string path) where TPage : Page
        {
            await host.Launch();
            // The profiles saved on the phone come six to a page, "Add Profile" after them.
            var users = await host.WaitForPage<UserSelect>(p => PageText.Texts(p) is var t && (t.Contains("Add Profile") || t.Contains(">")));
            while (!await host.OnMain(() => PageText.Texts(users).Contains("Add Profile")))
                await host.OnMain(() => Ui.TapText(users, ">"));
            await host.OnMain(() => Ui.TapText(users, "Add Profile"));
            await host.WaitUntil(() => PageText.Texts(users).Contains(path));
            await host.OnMain(() => Ui.TapText(users, path));
            return await host.WaitForPage<TPage>();
        }

        /// <summary>The returning member's welcome popup shows after a few seconds; putting it off asks again, then closes it.</summary>
        async Task PutOffWelcome(Home home)
        {
            var vm = (HomeViewModel)home.BindingContext;
            await host.WaitUntil(() => vm.ShowWelcomePopup && PageText.Texts(home).Contains("Welcome back!"), () => "the welcome popup");
            await host.OnMain(() => Ui.TapText(home, "Complete Later"));
            await host.WaitUntil(() => PageText.Texts(home).Contains("Are you sure?"));
            await host.OnMain(() => Ui.TapText(home, "Yes, leave questionnaire"));
            await host.WaitUntil(() => !vm.ShowWelcomePopup);
        }

        /// <summary>J11: Home shows the server's featured track and buckets; the returning user's welcome popup can be put off; a bucket item opens DifficultySelect with it selected.</summary>
        [Fact]
        public async Task HomeShowsServerContentAndPlaysABucketItem()
        {
            var (home, _) = await LogIn(false);

            // The featured track is the server's newest punch track; December shows the yearly roundup in its place.
            var roundup = DateTime.Now.Month == 12;
            await host.WaitUntil(() => PageText.Texts(home) is var texts && texts.Contains("Recommended for You") && texts.Contains("Jab Street")
                && texts.Contains("Test Pattern • Velvet Hook") != roundup, () => "the featured track and the buckets", TimeSpan.FromSeconds(60));

            await PutOffWelcome(home);

            var jab = await host.OnMain(() => Ui.ItemView(home, d => d is ContentBucketItem i && i.Content.Name == "Jab Street"));
            Assert.NotNull(jab);
            await host.OnMain(() => Ui.Tap(Ui.Find<Button>(jab)));

            await host.WaitForPage<DifficultySelect>();
            Assert.Equal("Jab Street", Assert.Single(ContentSelection.SelectedSongs).Track.Name);
        }

        /// <summary>J11's coach marks: a new member who puts off the questionnaire and then the first punch track gets Home's
        /// tooltips; while one shows, Home's content doesn't open; tapped away, it does.</summary>
        [Fact]
        public async Task TooltipsAfterPuttingOffTheFirstTrackHoldNavigation()
        {
            var name = "new" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var signUp = await AddProfile<SignUp>("SIGN UP");
            await host.OnMain(() =>
            {
                Ui.Type(signUp, "First Name", "Ada");
                Ui.Type(signUp, "Last Name", "Box");
                Ui.Type(signUp, "Username", name);
                Ui.Type(signUp, "Email", name + "@example.com");
                Ui.Type(signUp, "Password", Password);
            });
            await TapWhenEnabled(signUp, "Sign Up");
            foreach (var step in new Func<Task<Page>>[] { async () => await host.WaitForPage<Questionnaire_Location>(), async () => await host.WaitForPage<Questionnaire_ProfileImage>() })
            {
                var page = await step();
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(page, b => b.Command == ((TopBarViewModelBase)page.BindingContext).SkipCommand)));
            }
            var home = await host.WaitForPage<Home>();
            var vm = (HomeViewModel)home.BindingContext;

            await host.WaitUntil(() => PageText.Texts(home) is var t && t.Contains("Welcome to Galnovik!") && t.Contains("Recommended for You"), () => "the welcome popup and the buckets", TimeSpan.FromSeconds(60));
            await host.OnMain(() => Ui.TapText(home, "Complete Later"));
            await host.WaitUntil(() => PageText.Texts(home).Contains("Are you sure?"));
            await host.OnMain(() => Ui.TapText(home, "Yes, leave questionnaire"));
            await host.WaitUntil(() => PageText.Texts(home).Contains("Kick it off with your first punch track!"));
            await host.OnMain(() => Ui.TapText(home, "Complete Later"));
            await host.WaitUntil(() => !vm.ShowWelcomePopup && PageText.Texts(home).Contains("Find new workouts here. Tap to dismiss."), () => "the Home tooltip");

            Button JabStreet() => Ui.Find<Button>(Ui.ItemView(home, d => d is ContentBucketItem i && i.Content.Name == "Jab Street"));
            await host.OnMain(() => Ui.Tap(JabStreet()));
            Assert.Empty(ContentSelection.SelectedSongs);
            Assert.Same(home, await host.CurrentPage());

            await host.OnMain(() => Ui.TapText(home, "Find new workouts here. Tap to dismiss."));
            await host.WaitUntil(() => PageText.Texts(home) is var t && !t.Contains("Find new workouts here. Tap to dismiss.") && t.Contains("Connect and calibrate your device in Settings. Tap to dismiss."));
            await host.OnMain(() => Ui.TapText(home, "Connect and calibrate your device in Settings. Tap to dismiss."));
            await host.WaitUntil(() => !PageText.Texts(home).Contains("Connect and calibrate your device in Settings. Tap to dismiss."));
            await host.OnMain(() => Ui.Tap(JabStreet()));
            await host.WaitForPage<DifficultySelect>();
            Assert.Equal("Jab Street", Assert.Single(ContentSelection.SelectedSongs).Track.Name);
        }

        /// <summary>Opens the Workout hub from the bottom bar.</summary>
        async Task<Workout> OpenWorkout(Page page)
        {
            await host.OnMain(() => Ui.TapText(page, "WORKOUT"));
            return await host.WaitForPage<Workout>();
        }

        /// <summary>Taps the button showing <paramref name="text"/> once it is enabled (it follows its command, which may wait on a load).</summary>
        async Task TapWhenEnabled(Page page, string text)
        {
            await host.WaitUntil(() => Ui.All(Ui.WithText(page, text)).OfType<IButtonController>().Any(b => ((VisualElement)b).IsEnabled), () => $"\"{text}\" enabled");
            await host.OnMain(() => Ui.TapText(page, text));
        }

        /// <summary>Taps the showing page's back button and waits for <typeparamref name="TPage"/>.</summary>
        async Task<TPage> Back<TPage>(Page page) where TPage : Page
        {
            await host.OnMain(() => Ui.Tap(Ui.Find<LBBackButton>(page)));
            return await host.WaitForPage<TPage>();
        }

        /// <summary>J12: each tile of the Workout hub opens its list; freestyle with no device connected opens DeviceSelect.</summary>
        [Fact]
        public async Task WorkoutHubTilesOpenTheirLists()
        {
            var (home, _) = await LogIn();
            var workout = await OpenWorkout(home);

            // The layout preference (grid by default) picks the page of the punch tracks and of Thumboxer.
            foreach (var (tile, subtitle, item) in new[] { ("PUNCH TRACKS", "Punch Tracks", "Velvet Hook"), ("THUMBOXER", "Thumboxer", "Jab Street") })
            {
                await host.OnMain(() => Ui.TapText(workout, tile));
                await host.WaitForPage<TrackSelectGrid>(p => PageText.Texts(p) is var t && t.Contains(subtitle) && t.Contains(item));
                workout = await Back<Workout>(await host.CurrentPage());
            }
            foreach (var (tile, item) in new[] { ("TRAINER CLASSES", "Fundamentals Flow"), ("SPARRING", "Shadow Partner"), ("STRENGTH", "Core Builder") })
            {
                await host.OnMain(() => Ui.TapText(workout, tile));
                await host.WaitForPage<WorkoutSelect>(p => PageText.Texts(p).Contains(item));
                workout = await Back<Workout>(await host.CurrentPage());
            }

            // The member's head unit is off: freestyle waits on DeviceSelect for a unit to pair; back returns to the hub.
            SimulatedDevices.HeadUnit.SwitchedOn = false;
            try
            {
                await host.OnMain(() => Ui.TapText(workout, "FREESTYLE"));
                var devices = await host.WaitForPage<DeviceSelect>(p => PageText.Texts(p).Contains("Pair Galnovik"));
                await Back<Workout>(devices);
            }
            finally
            {
                SimulatedDevices.HeadUnit.SwitchedOn = true;
            }
        }

        /// <summary>The card (list row or grid tile) made for the track named <paramref name="name"/>.</summary>
        static View Card(Page page, string name) => Ui.ItemView(page, d => d is Content c && c.Name == name);

        /// <summary>Taps the element on <paramref name="name"/>'s card that is bound to <paramref name="command"/> (select, preview, favourite).</summary>
        static void TapOnCard(Page page, string name, ICommand command) =>
            Ui.Tap(Ui.All(Card(page, name)).First(e => e.GetType().GetProperty("Command")?.GetValue(e) == command));

        /// <summary>J13: the member puts two tracks in the playlist, previews one (15 s from its middle), stars one (saved in the
        /// preferences on the server), switches grid to list and plays the two; Thumboxer lists the basic tracks only.</summary>
        [Fact]
        public async Task TrackSelectBuildsAPlaylistPreviewsAndStars()
        {
            var (home, email) = await LogIn();
            var workout = await OpenWorkout(home);
            await host.OnMain(() => Ui.TapText(workout, "PUNCH TRACKS"));
            Page tracks = await host.WaitForPage<TrackSelectGrid>(p => PageText.Texts(p).Contains("Jab Street"));
            var vm = (TrackSelectViewModel)tracks.BindingContext;

            await host.OnMain(() =>
            {
                TapOnCard(tracks, "Opening Bell", vm.SelectSongCommand);
                TapOnCard(tracks, "Jab Street", vm.SelectSongCommand);
            });
            await host.WaitUntil(() => PageText.Texts(tracks).Contains("Play 2 Tracks"));

            var player = CrossSimpleAudioPlayer.Current;
            var started = DateTime.UtcNow;
            await host.OnMain(() => TapOnCard(tracks, "Jab Street", vm.PlayPreviewCommand));
            await host.WaitUntil(() => player.IsPlaying, () => "the preview playing");
            Assert.InRange(player.CurrentPosition, player.Duration / 2, player.Duration / 2 + 2);
            await host.WaitUntil(() => vm.CanPlayPreview && !player.IsPlaying, () => "the preview's end", TimeSpan.FromSeconds(30));
            Assert.True(DateTime.UtcNow - started > TimeSpan.FromSeconds(14));

            await host.OnMain(() => TapOnCard(tracks, "Opening Bell", vm.SetFavoriteCommand));
            var store = host.Server.Services.GetRequiredService<GalnovikApi.Store>();
            await host.WaitUntil(() => JsonNode.Parse(store.UserByEmail(email).Prefs ?? "{}")?["FavoriteSongs"]?.AsArray().Any(id => (string)id == "101") == true,
                () => "the star saved on the server");

            await host.OnMain(() => Ui.Tap(Ui.Find<ChipFilter>(tracks).FindByName<SVGImageButton>("changeLayoutButton")));
            tracks = await host.WaitForPage<TrackSelect>(p => PageText.Texts(p).Contains("Play 2 Tracks"));
            await host.OnMain(() => Ui.TapText(tracks, "Play 2 Tracks"));
            await host.WaitForPage<DifficultySelect>();
            Assert.Equal(new[] { "Opening Bell", "Jab Street" }, ContentSelection.SelectedSongs.Select(x => x.Track.Name));

            // Thumboxer, a phone-only game, offers the basic (non-premium) tracks only.
            workout = await Back<Workout>(await Back<TrackSelect>(await host.CurrentPage()));
            await host.OnMain(() => Ui.TapText(workout, "THUMBOXER"));
            tracks = await host.WaitForPage<TrackSelect>(p => PageText.Texts(p).Contains("Jab Street"));
            var texts = await host.Texts(tracks);
            Assert.Contains("Opening Bell", texts);
            Assert.DoesNotContain("Velvet Hook", texts);
            Assert.DoesNotContain("Southpaw Sunrise", texts);
        }

        /// <summary>J14: on the trainer classes, difficulty, length, trainer and genre filters narrow the list ("Show N Workouts");
        /// filters with no result say "No Results" and stay open; the list shows what the filters keep.</summary>
        [Fact]
        public async Task FiltersNarrowTheList()
        {
            var (home, _) = await LogIn();
            await host.OnMain(() => Ui.TapText(home, "WORKOUT"));
            var workout = await host.WaitForPage<Workout>();
            await host.OnMain(() => Ui.TapText(workout, "TRAINER CLASSES"));
            var classes = await host.WaitForPage<WorkoutSelect>(p => PageText.Texts(p) is var t && t.Contains("Fundamentals Flow") && t.Contains("Power Rounds"));

            await host.OnMain(() => Ui.TapText(classes, "Filters"));
            var filters = await host.WaitForPage<Filters>(p => PageText.Texts(p) is var t && t.Contains("Show All Workouts") && t.Contains("Genre"));
            await host.OnMain(() =>
            {
                foreach (var section in new[] { "Difficulty", "Length", "Trainer", "Genre" })
                    Ui.TapText(filters, section);
            });
            await host.OnMain(() => Ui.TapText(filters, "Advanced"));
            await host.WaitUntil(() => PageText.Texts(filters).Contains("Show 0 Workouts"));
            await host.OnMain(() => Ui.TapText(filters, "Show 0 Workouts"));
            var alert = await host.WaitForDialog();
            Assert.Equal("No Results", alert.Title);
            await host.Answer("OK");
            Assert.Same(filters, await host.CurrentPage());

            await host.OnMain(() =>
            {
                Ui.TapText(filters, "Advanced");
                Ui.TapText(filters, "Intermediate");
                Ui.TapText(filters, "5 Min");
                Ui.TapText(filters, "Mara Quell");
                Ui.TapText(filters, "Boxing Basics");
            });
            await host.WaitUntil(() => PageText.Texts(filters).Contains("Show 1 Workout"));
            await host.OnMain(() => Ui.TapText(filters, "Show 1 Workout"));
            classes = await host.WaitForPage<WorkoutSelect>(p => PageText.Texts(p) is var t && t.Contains("Fundamentals Flow") && !t.Contains("Power Rounds"));

            // Clearing the filters shows everything again (and leaves none for the next visit).
            await host.OnMain(() => Ui.TapText(classes, "Filters"));
            filters = await host.WaitForPage<Filters>(p => PageText.Texts(p).Contains("Show 1 Workout"));
            await host.OnMain(() => Ui.Tap(Ui.Find<BottomPillLayout>(filters).FindByName<SVGImageButton>("cancelButton")));
            await host.WaitUntil(() => PageText.Texts(filters).Contains("Show All Workouts"));
            await host.OnMain(() => Ui.TapText(filters, "Show All Workouts"));
            await host.WaitForPage<WorkoutSelect>(p => PageText.Texts(p) is var t && t.Contains("Fundamentals Flow") && t.Contains("Power Rounds"));
        }

        /// <summary>The names in the order the page shows them.</summary>
        static string[] Shown(Page page, params string[] names)
        {
            var texts = PageText.Texts(page);
            return names.OrderBy(n => texts.IndexOf(n)).ToArray();
        }

        /// <summary>Picks "Sort by …" <paramref name="index"/> (0 Newest, 1 Alphabetical, 2 Date Played) in the page's sort dropdown, as its renderer does.</summary>
        static void SortBy(Page page, int index)
        {
            var picker = Ui.Find<DropdownPicker>(page);
            picker.SelectedIndex = index;
            picker.OnItemSelected(index);
        }

        /// <summary>J14's sorting: newest, alphabetical and date played order the punch tracks; each type remembers its own choice.</summary>
        [Fact]
        public async Task SortingOrdersAndIsRememberedPerType()
        {
            var email = await Member();
            await PlayedEarlier(email, "quickplay", "101", 12, 0);
            var workout = await OpenWorkout(await LogIn(email));
            string[] songs = { "Opening Bell", "Jab Street", "Velvet Hook", "Southpaw Sunrise" };

            await host.OnMain(() => Ui.TapText(workout, "PUNCH TRACKS"));
            var tracks = await host.WaitForPage<TrackSelectGrid>(p => PageText.Texts(p).Contains("Opening Bell"));
            Assert.Equal(new[] { "Velvet Hook", "Jab Street", "Southpaw Sunrise", "Opening Bell" }, await host.OnMain(() => Shown(tracks, songs)));
            await host.OnMain(() => SortBy(tracks, 1));
            await host.WaitUntil(() => Shown(tracks, songs).SequenceEqual(new[] { "Jab Street", "Opening Bell", "Southpaw Sunrise", "Velvet Hook" }), () => "alphabetical order");
            await host.OnMain(() => SortBy(tracks, 2));
            await host.WaitUntil(() => Shown(tracks, songs).SequenceEqual(new[] { "Opening Bell", "Velvet Hook", "Jab Street", "Southpaw Sunrise" }), () => "played first");

            // Trainer classes keep their own (newest first); the punch tracks come back as the member left them.
            workout = await Back<Workout>(tracks);
            await host.OnMain(() => Ui.TapText(workout, "TRAINER CLASSES"));
            var classes = await host.WaitForPage<WorkoutSelect>(p => PageText.Texts(p).Contains("Fundamentals Flow"));
            await host.WaitUntil(() => Shown(classes, "Fundamentals Flow", "Power Rounds").SequenceEqual(new[] { "Power Rounds", "Fundamentals Flow" }), () => "newest first");
            Assert.Equal(0, await host.OnMain(() => Ui.Find<DropdownPicker>(classes).SelectedIndex));
            workout = await Back<Workout>(classes);
            await host.OnMain(() => Ui.TapText(workout, "PUNCH TRACKS"));
            tracks = await host.WaitForPage<TrackSelectGrid>(p => PageText.Texts(p).Contains("Opening Bell"));
            await host.WaitUntil(() => Shown(tracks, songs).SequenceEqual(new[] { "Opening Bell", "Velvet Hook", "Jab Street", "Southpaw Sunrise" }), () => "played first");
            Assert.Equal(2, await host.OnMain(() => Ui.Find<DropdownPicker>(tracks).SelectedIndex));
        }

        /// <summary>J14 on Profile: the workout history is filtered the same way (here by difficulty).</summary>
        [Fact]
        public async Task HistoryFiltersOnProfile()
        {
            var email = await Member();
            await PlayedEarlier(email, "quickplay", "101", 12, 1);
            await PlayedEarlier(email, "trainer", "201", 24, 0);
            var home = await LogIn(email);

            await host.OnMain(() => Ui.TapText(home, "PROFILE"));
            var profile = await host.WaitForPage<Profile>();
            await TapWhenEnabled(profile, "ACTIVITY");
            await host.WaitUntil(() => PageText.Texts(profile) is var t && t.Contains("Opening Bell") && t.Contains("Fundamentals Flow"), () => "the history");
            await host.OnMain(() => Ui.TapText(profile, "Filters"));
            var filters = await host.WaitForPage<Filters>(p => PageText.Texts(p) is var t && t.Contains("Show All Workouts") && t.Contains("Difficulty"));
            await host.OnMain(() => Ui.TapText(filters, "Difficulty"));
            await host.OnMain(() => Ui.TapText(filters, "Medium/Intermediate"));
            await host.WaitUntil(() => PageText.Texts(filters).Contains("Show 1 Workout"));
            await host.OnMain(() => Ui.TapText(filters, "Show 1 Workout"));
            profile = await host.WaitForPage<Profile>(p => PageText.Texts(p) is var t && t.Contains("Opening Bell") && !t.Contains("Fundamentals Flow"));

            await host.OnMain(() => Ui.TapText(profile, "Filters"));
            filters = await host.WaitForPage<Filters>(p => PageText.Texts(p).Contains("Show 1 Workout"));
            await host.OnMain(() => Ui.Tap(Ui.Find<BottomPillLayout>(filters).FindByName<SVGImageButton>("cancelButton")));
            await host.WaitUntil(() => PageText.Texts(filters).Contains("Show All Workouts"));
            await host.OnMain(() => Ui.TapText(filters, "Show All Workouts"));
            await host.WaitForPage<Profile>(p => PageText.Texts(p) is var t && t.Contains("Opening Bell") && t.Contains("Fundamentals Flow"));
        }

        static IBluetoothService Devices => ContainerLocator.Container.Resolve<IBluetoothService>();

        /// <summary>Opens the punch tracks, puts <paramref name="names"/> in the playlist and plays them: DifficultySelect.</summary>
        async Task<DifficultySelect> PlayTracks(Page page, params string[] names)
        {
            var workout = page as Workout ?? await OpenWorkout(page);
            await host.OnMain(() => Ui.TapText(workout, "PUNCH TRACKS"));
            var tracks = await host.WaitForPage<TrackSelectGrid>(p => PageText.Texts(p).Contains(names[0]));
            var vm = (TrackSelectViewModel)tracks.BindingContext;
            await host.OnMain(() =>
            {
                foreach (var name in names)
                    TapOnCard(tracks, name, vm.SelectSongCommand);
            });
            var play = names.Length == 1 ? "Play 1 Track" : $"Play {names.Length} Tracks";
            await host.WaitUntil(() => PageText.Texts(tracks).Contains(play), () => play);
            await host.OnMain(() => Ui.TapText(tracks, play));
            return await host.WaitForPage<DifficultySelect>();
        }

        /// <summary>J15: on DifficultySelect the member sets the delay, drags a track above another, pairs the head unit (with no
        /// error), sets the difficulty, removes a track (the track left and its compact leaderboard show), and with no device
        /// connected is sent to DeviceSelect.</summary>
        [Fact]
        public async Task DifficultySelectEditsThePlaylistAndLoadsTheLeaderboard()
        {
            var email = await Member();
            await PlayedEarlier(email, "quickplay", "102", 16, 1);
            var select = await PlayTracks(await LogIn(email), "Jab Street", "Opening Bell");
            var vm = (DifficultySelectViewModel)select.BindingContext;
            await host.WaitUntil(() => PageText.Texts(select).Contains("Pair Galnovik"), () => "Pair Galnovik");

            await host.OnMain(() => Ui.TapText(select, "10 sec"));
            await host.WaitUntil(() => vm.UserService.Preferences.PlaylistDelay == 10 && vm.SelectionTime == "0:38", () => "a 10 s delay (12 s + 10 s + 16 s)");

            // Dragging Opening Bell onto the top half of Jab Street puts it first.
            await host.OnMain(() =>
            {
                var drag = Ui.ItemView(select, d => d is Content c && c.Name == "Opening Bell").GestureRecognizers.OfType<DragGestureRecognizer>().Single();
                drag.DragStartingCommand.Execute(drag.DragStartingCommandParameter);
                var drop = Ui.All(Ui.ItemView(select, d => d is Content c && c.Name == "Jab Street")).OfType<View>().SelectMany(v => v.GestureRecognizers.OfType<DropGestureRecognizer>()).First();
                drop.DropCommand.Execute(drop.DropCommandParameter);
            });
            Assert.Equal(new[] { "Opening Bell", "Jab Street" }, ContentSelection.SelectedSongs.Select(x => x.Track.Name));

            // Pairing with the two tracks queued opens a new DifficultySelect, with no error; the unit is then let go.
            await host.OnMain(() => Ui.TapText(select, "Pair Galnovik"));
            await host.WaitForPage<DeviceSelect>();
            select = await host.WaitForPage<DifficultySelect>(p => PageText.Texts(p).Contains("Play 2 Tracks"), TimeSpan.FromSeconds(60));
            vm = (DifficultySelectViewModel)select.BindingContext;
            await host.OnMain(() => Devices.HeadUnitTransport.Disconnect());
            await host.WaitUntil(() => PageText.Texts(select).Contains("Pair Galnovik"), () => "Pair Galnovik");
            Assert.Empty(Dialogs.Pending);

            await host.OnMain(() => Ui.TapText(select, "Medium"));
            await host.OnMain(() => TapOnCard(select, "Opening Bell", vm.RemoveContentCommand));
            Assert.Equal("Jab Street", Assert.Single(ContentSelection.SelectedSongs).Track.Name);
            Assert.Equal(1, ContentSelection.CurrentSong.Difficulty);
            Assert.Equal(1, vm.UserService.Preferences.LastDifficulty);
            // With no further tap, the single track's view (no delay picker) and its leaderboard show.
            var name = email.Split('@')[0];
            await host.WaitUntil(() => PageText.Texts(select) is var t && t.Contains("Jab Street") && !t.Contains("10 sec") && t.Contains(name), () => "the track and the member on its leaderboard");

            // The member's unit is off: Advance goes to DeviceSelect; back returns.
            SimulatedDevices.HeadUnit.SwitchedOn = false;
            try
            {
                await host.OnMain(() => Ui.TapText(select, "Pair Galnovik"));
                var devices = await host.WaitForPage<DeviceSelect>(p => PageText.Texts(p).Contains("Pair Galnovik"));
                await Back<DifficultySelect>(devices);
            }
            finally
            {
                SimulatedDevices.HeadUnit.SwitchedOn = true;
            }
        }

        /// <summary>J15's Advance once the head unit is paired: a premium track stops a member without membership at
        /// PremiumBlocker; a free one is uploaded to the unit and Playback_PunchTracks opens (the member exits at once).</summary>
        [Fact]
        public async Task AdvanceBlocksPremiumAndStartsAFreeTrackOnTheHeadUnit()
        {
            try
            {
                var select = await PlayTracks((await LogIn()).Page, "Velvet Hook");
                await host.WaitUntil(() => PageText.Texts(select).Contains("Pair Galnovik"), () => "Pair Galnovik");
                await host.OnMain(() => Ui.TapText(select, "Pair Galnovik"));
                await host.WaitForPage<DeviceSelect>();
                select = await host.WaitForPage<DifficultySelect>(p => PageText.Texts(p).Contains("Start Workout"), TimeSpan.FromSeconds(60));
                await host.OnMain(() => Ui.TapText(select, "Start Workout"));
                var blocker = await host.WaitForPage<PremiumBlocker>(p => PageText.Texts(p).Contains("OK"));
                await host.OnMain(() => Ui.TapText(blocker, "OK"));
                select = await host.WaitForPage<DifficultySelect>();

                var tracks = await Back<TrackSelectGrid>(select);
                await host.WaitUntil(() => Card(tracks, "Velvet Hook") != null, () => "the tracks");
                var vm = (TrackSelectViewModel)tracks.BindingContext;
                await host.OnMain(() =>
                {
                    TapOnCard(tracks, "Velvet Hook", vm.SelectSongCommand);
                    TapOnCard(tracks, "Opening Bell", vm.SelectSongCommand);
                });
                await host.WaitUntil(() => PageText.Texts(tracks).Contains("Play 1 Track"));
                await host.OnMain(() => Ui.TapText(tracks, "Play 1 Track"));
                select = await host.WaitForPage<DifficultySelect>(p => PageText.Texts(p).Contains("Start Workout"));
                await host.OnMain(() => Ui.TapText(select, "Start Workout"));
                var playing = await host.WaitForPage<Playback_PunchTracks>(null, TimeSpan.FromSeconds(60));

                await host.WaitUntil(() => CrossSimpleAudioPlayer.Current.CurrentPosition > 1, () => "the track playing");
                var pause = await host.OnMain(() => Ui.Find<TapOverlay>(playing).FindByName<SVGImageButton>("pauseButton"));
                await host.WaitUntil(() => pause.Command?.CanExecute(null) == true, () => "the pause button to respond");
                await host.OnMain(() => Ui.Tap(pause));
                var playback = (Playback_PunchTracksViewModel)playing.BindingContext;
                await host.WaitUntil(() => playback.IsPaused && playback.HasExitWorkoutButton);
                await host.OnMain(() => Ui.Tap(Ui.Find<SVGImageButton>(playing, b => b.Command == playback.ExitCommand)));
                await host.WaitForPage<EndScreen>(null, TimeSpan.FromSeconds(60));
            }
            finally
            {
                await host.OnMain(() =>
                {
                    if (Devices.HeadUnitTransport.Connected)
                        Devices.HeadUnitTransport.Disconnect();
                });
            }
        }
    }
}
