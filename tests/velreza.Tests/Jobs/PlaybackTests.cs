using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Galnovik;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services.Content;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.HeadUnit.Data;
using Galnovik.Services.User;
using Plugin.BluetoothLE.Simulated;
using Prism.Ioc;
using velreza.Controls;
using velreza.Infrastructure;
using velreza.Tests.App;
using velreza.ViewModels;
using velreza.Views;
using Xamarin.Forms;
using Xunit;

namespace velreza.Tests.Jobs
{
    /// <summary>Playing: punch tracks on the head unit, Thumboxer and GO, video classes, freestyle, the end screen, sharing (J16–J21).</summary>
    [Collection("App")]
    public class PlaybackTests
    {
        const string Password = "Punch-2024x";
        static string Api => Environment.GetEnvironmentVariable("GALNOVIK_API_URL");
        static readonly TimeSpan Play = TimeSpan.FromSeconds(90);
        readonly AppHost host;

        public PlaybackTests(AppHost host)
        {
            this.host = host;
        }

        /// <summary>A member signed up on the server, with a client holding its access token (to read what the server saved).</summary>
        static async Task<(string Name, string Email, HttpClient Http)> Member()
        {
            var name = "ply" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var email = name + "@example.com";
            var http = new HttpClient();
            var signup = await (await http.PostAsJsonAsync(Api + "/auth/signup", new { email, password = Password, displayName = name }))
                .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonObject>();
            var login = await (await http.PostAsJsonAsync(Api + "/auth/refresh", new { email, refreshToken = (string)signup["refresh"] }))
                .Content.ReadFromJsonAsync<JsonObject>();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)login["accessToken"]);
            return (name, email, http);
        }

        /// <summary>The member opens the app, picks the world (Galnovik or Go) and logs in through UserSelect and Login; the app opens on Home.</summary>
        async Task<Home> LogIn(string email, string world = "Galnovik")
        {
            await host.Launch();
            var users = await host.WaitForPage<UserSelect>(p => PageText.Texts(p) is var t && (t.Contains("Add Profile") || t.Contains(">")));
            // Six profiles a page: with more saved on the phone, "Add Profile" is on a later page.
            while (!await host.OnMain(() => PageText.Texts(users).Contains("Add Profile")))
            {
                await host.OnMain(() => Ui.TapText(users, ">"));
                await Task.Delay(200);
            }
            await host.OnMain(() => Ui.Find<Picker>(users).SelectedItem = world);
            await host.OnMain(() => Ui.TapText(users, "Add Profile"));
            await host.WaitUntil(() => PageText.Texts(users).Contains("LOG IN"));
            await host.OnMain(() => Ui.TapText(users, "LOG IN"));
            var login = await host.WaitForPage<Login>();
            await host.OnMain(() =>
            {
                Ui.Type(login, "Email", email);
                Ui.Type(login, "Password", Password);
            });
            var signIn = ((LoginViewModel)login.BindingContext).SignInCommand;
            await host.WaitUntil(() => ((System.Windows.Input.ICommand)signIn).CanExecute(null), () => "Log In enabled");
            await host.OnMain(() => Ui.TapText(login, "Log In"));
            var home = await host.WaitForPage<Home>();
            // The returning member's welcome popup is put off, as the user would before anything else.
            var vm = (HomeViewModel)home.BindingContext;
            await host.WaitUntil(() => vm.ShowWelcomePopup && PageText.Texts(home).Contains("Complete Later"), () => "the welcome popup");
            await host.OnMain(() => Ui.TapText(home, "Complete Later"));
            await host.WaitUntil(() => PageText.Texts(home).Contains("Yes, leave questionnaire"));
            await host.OnMain(() => Ui.TapText(home, "Yes, leave questionnaire"));
            await host.WaitUntil(() => !vm.ShowWelcomePopup);
            return home;
        }

        /// <summary>Opens the Workout hub from the bottom bar and taps one of its tiles.</summary>
        async Task OpenTile(Page page, string tile)
        {
            await host.OnMain(() => Ui.TapText(page, "WORKOUT"));
            var hub = await host.WaitForPage<Workout>();
            await host.OnMain(() => Ui.TapText(hub, tile));
        }

        /// <summary>On the track grid, taps the cards of <paramref name="names"/> and plays them; DifficultySelect opens.</summary>
        async Task<DifficultySelect> PlayTracks(params string[] names)
        {
            var tracks = await host.WaitForPage<TrackSelectGrid>(p => names.All(PageText.Texts(p).Contains), Play);
            var vm = (TrackSelectViewModel)tracks.BindingContext;
            foreach (var name in names)
                await host.OnMain(() => Ui.Tap(Ui.All(Ui.ItemView(tracks, d => d is Content c && c.Name == name))
                    .First(e => e.GetType().GetProperty("Command")?.GetValue(e) == vm.SelectSongCommand)));
            var play = names.Length == 1 ? "Play 1 Track" : $"Play {names.Length} Tracks";
            await host.WaitUntil(() => PageText.Texts(tracks).Contains(play), () => play);
            await host.OnMain(() => Ui.TapText(tracks, play));
            return await host.WaitForPage<DifficultySelect>();
        }

        /// <summary>
        /// The user on Thumboxer (or on GO trackers, <paramref name="punch"/>): watches the lanes and, while <paramref name="page"/>
        /// shows, hits each note as it reaches its pad; gives the notes hit.
        /// </summary>
        async Task<int> HitNotes(Page page, Action<Pad> punch = null)
        {
            var hit = new HashSet<(Pad, uint)>();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (await host.OnMain(() => PageText.Showing(Application.Current) == page) && clock.Elapsed < Play)
            {
                await host.OnMain(() =>
                {
                    foreach (var pad in Ui.All(page).OfType<ThumboxerPad>())
                        foreach (var note in pad.currentNotes.Values.Where(n => Math.Abs((int)pad.CurrentTime - (int)n.TimeMS) <= 100 && hit.Add((n.Pad, n.TimeMS))).ToList())
                        {
                            if (punch == null)
                                Ui.Tap(pad.Children.OfType<Button>().Single());
                            else
                                punch(note.Pad);
                        }
                });
                await Task.Delay(20);
            }
            return hit.Count;
        }

        /// <summary>On WorkoutSelect, taps the card of <paramref name="name"/>; DifficultySelect opens.</summary>
        async Task<DifficultySelect> SelectWorkout(string name)
        {
            var list = await host.WaitForPage<velreza.WorkoutSelect>(p => PageText.Texts(p).Contains(name), Play);
            var vm = (WorkoutSelectViewModel)list.BindingContext;
            await host.OnMain(() => Ui.Tap(Ui.All(Ui.ItemView(list, d => d is Content c && c.Name == name))
                .First(e => e.GetType().GetProperty("Command")?.GetValue(e) == vm.SelectWorkoutCommand)));
            return await host.WaitForPage<DifficultySelect>();
        }

        /// <summary>Pairs the head unit through DeviceSelect (DifficultySelect's "Pair Galnovik"), back to DifficultySelect, and starts.</summary>
        async Task PairAndStart(DifficultySelect select, string start = "Start Workout")
        {
            await host.WaitUntil(() => PageText.Texts(select).Contains("Pair Galnovik"), () => "Pair Galnovik");
            await host.OnMain(() => Ui.TapText(select, "Pair Galnovik"));
            await host.WaitForPage<DeviceSelect>();
            select = await host.WaitForPage<DifficultySelect>(p => PageText.Texts(p).Contains(start), Play);
            await host.OnMain(() => Ui.TapText(select, start));
        }

        /// <summary>Taps the end screen's button (a frame with a tap) that runs <paramref name="command"/>.</summary>
        Task TapEndScreen(Page end, System.Windows.Input.ICommand command) =>
            host.OnMain(() => Ui.Tap(Ui.Find<View>(end, v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any(t => t.Command == command))));

        /// <summary>Taps the pause (or play) button of the playback overlay once it responds (the last tap's work is done).</summary>
        async Task TapPause(Page playing)
        {
            var button = await host.OnMain(() => Ui.Find<TapOverlay>(playing).FindByName<SVGImageButton>("pauseButton"));
            await host.WaitUntil(() => button.Command.CanExecute(null), () => "the pause button to respond");
            await host.OnMain(() => Ui.Tap(button));
        }

        static IBluetoothService Devices => ContainerLocator.Container.Resolve<IBluetoothService>();

        /// <summary>Disconnects what the test connected and goes back to the head unit's world, so the next test starts as the others do.</summary>
        async Task Disconnect()
        {
            await host.OnMain(() =>
            {
                if (Devices.HeadUnitTransport.Connected)
                    Devices.HeadUnitTransport.Disconnect();
                if (Devices.GOTransport.ConnectedLeft != null)
                    Devices.GOTransport.Disconnect('L');
                if (Devices.GOTransport.ConnectedRight != null)
                    Devices.GOTransport.Disconnect('R');
                ContainerLocator.Container.Resolve<IUserService>().PhoneSettings.LastWorld = DeviceType.Minibox;
                // A restarted app has no type kept from a played suggestion (Play Again); the harness keeps the process.
                PlaybackService.preSuggestionType = null;
            });
        }

        /// <summary>Pairs both GO trackers through GOConnect (DifficultySelect's "Pair LB Go"), strap steps included, back to DifficultySelect.</summary>
        async Task<DifficultySelect> PairGO(DifficultySelect select)
        {
            await host.WaitUntil(() => PageText.Texts(select).Contains("Pair LB Go"), () => "Pair LB Go");
            await host.OnMain(() => Ui.TapText(select, "Pair LB Go"));
            var connect = await host.WaitForPage<GOConnect>();
            foreach (var step in new[] { "Insert into Wrist Strap (L)", "Insert into Wrist Strap (R)" })
            {
                await host.WaitUntil(() => PageText.Texts(connect).Contains(step), () => step, Play);
                await host.OnMain(() => Ui.TapText(connect, "Continue"));
            }
            return await host.WaitForPage<DifficultySelect>(p => PageText.Texts(p).Contains("Start Workout"), Play);
        }

        /// <summary>The user's punch with the hand a pad wants (either hand for the jabs).</summary>
        static void PunchWithGO(Pad pad)
        {
            if (pad == Pad.TopRight || pad == Pad.BottomRight)
                SimulatedDevices.RightGO.Punch();
            else
                SimulatedDevices.LeftGO.Punch();
        }

        /// <summary>J16: a punch track on the head unit: paired through DeviceSelect, played with a pause and resume, the unit's punches scored; the workout is saved and EndScreen shows its score.</summary>
        [Fact]
        public async Task PunchTrackOnHeadUnitIsScoredSavedAndShown()
        {
            var me = await Member();
            try
            {
                var home = await LogIn(me.Email);
                await host.WaitUntil(() => Ui.ItemView(home, d => d is ContentBucketItem i && i.Content.Name == "Opening Bell") != null, () => "Opening Bell on Home", Play);
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(Ui.ItemView(home, d => d is ContentBucketItem i && i.Content.Name == "Opening Bell"))));
                await PairAndStart(await host.WaitForPage<DifficultySelect>());

                var playing = await host.WaitForPage<Playback_PunchTracks>(null, Play);
                var vm = (Playback_PunchTracksViewModel)playing.BindingContext;
                await host.WaitUntil(() => vm.PunchCount >= 3, () => "three punches scored", Play);
                await TapPause(playing);
                await host.WaitUntil(() => vm.IsPaused);
                await TapPause(playing);
                await host.WaitUntil(() => !vm.IsPaused);

                var end = await host.WaitForPage<EndScreen>(null, Play);
                var result = PlaybackService.currentResult;
                Assert.True(result.PunchCount >= 8, $"{result.PunchCount} hits");
                Assert.Equal(result.PunchCount, result.BestStreak);
                // 10 a hit plus a point for every full ten of the streak, and the force bonus (the notes ask for force 4, the unit reports it).
                Assert.Equal(4, result.AverageForceRating);
                Assert.Equal(Enumerable.Range(1, result.PunchCount).Sum(k => 10 + Math.Min(5, k / 10)) + 400, result.Score);
                var saved = await me.Http.GetFromJsonAsync<JsonObject>(Api + "/workouts/quickplay");
                var workout = saved["workouts"].AsArray().Single();
                Assert.Equal(result.ResultId, (int)workout["workoutId"]);
                Assert.Equal(result.Score, (int)workout["score"]);
                await host.WaitUntil(() => PageText.Texts(end).Contains(result.Score.ToString("n0")), () => $"the score {result.Score} on EndScreen");
            }
            finally
            {
                await Disconnect();
            }
        }

        /// <summary>J17: Thumboxer on the phone alone: the lanes bring the notes, taps on them score, the result goes to EndScreen and nothing is saved.</summary>
        [Fact]
        public async Task ThumboxerTapsOnTheNotesScore()
        {
            var me = await Member();
            var home = await LogIn(me.Email);
            await OpenTile(home, "THUMBOXER");
            var select = await PlayTracks("Opening Bell");
            await host.WaitUntil(() => PageText.Texts(select).Contains("Start Workout"), () => "Start Workout");
            await host.OnMain(() => Ui.TapText(select, "Start Workout"));

            var playing = await host.WaitForPage<Playback_Thumboxer>(null, Play);
            var hits = await HitNotes(playing);

            var end = await host.WaitForPage<EndScreen>(null, Play);
            var result = PlaybackService.currentResult;
            Assert.True(hits >= 5, $"{hits} notes hit");
            Assert.Equal(hits, result.PunchCount);
            await host.WaitUntil(() => PageText.Texts(end).Contains(result.Score.ToString("n0")), () => $"the score {result.Score} on EndScreen");
            var saved = await me.Http.GetFromJsonAsync<JsonObject>(Api + "/workouts/quickplay");
            Assert.Empty(saved["workouts"].AsArray());
        }

        /// <summary>J17 on GO: the same track on the GO trackers, paired through GOConnect; the trackers' punches on the notes score and the workout is saved.</summary>
        [Fact]
        public async Task PunchTrackOnGOTrackersIsScoredAndSaved()
        {
            var me = await Member();
            try
            {
                var home = await LogIn(me.Email, "Go");
                await OpenTile(home, "PUNCH TRACKS");
                var select = await PairGO(await PlayTracks("Opening Bell"));
                await host.OnMain(() => Ui.TapText(select, "Start Workout"));

                var playing = await host.WaitForPage<Playback_GO>(null, Play);
                var punched = await HitNotes(playing, PunchWithGO);

                var end = await host.WaitForPage<EndScreen>(null, Play);
                var result = PlaybackService.currentResult;
                Assert.True(punched >= 5, $"{punched} notes punched");
                Assert.True(result.PunchCount >= punched - 1, $"{result.PunchCount} of {punched} punches scored");
                var workout = (await me.Http.GetFromJsonAsync<JsonObject>(Api + "/workouts/quickplay"))["workouts"].AsArray().Single();
                Assert.Equal(result.ResultId, (int)workout["workoutId"]);
                Assert.Equal(result.PunchCount, (int)workout["punchesHit"]);
                await host.WaitUntil(() => PageText.Texts(end).Contains(result.Score.ToString("n0")), () => $"the score {result.Score} on EndScreen");
            }
            finally
            {
                await Disconnect();
            }
        }

        /// <summary>J18: a trainer class on the head unit: WorkoutSelect, DifficultySelect, the unit paired; the video plays its length with the
        /// class's notes on the unit, the punches score, the workout is saved as a trainer workout and EndScreen shows it.</summary>
        [Fact]
        public async Task TrainerClassOnHeadUnitIsSaved()
        {
            var me = await Member();
            try
            {
                var home = await LogIn(me.Email);
                await OpenTile(home, "TRAINER CLASSES");
                await PairAndStart(await SelectWorkout("Fundamentals Flow"));

                await host.WaitForPage<Playback_Video>(null, Play);
                var end = await host.WaitForPage<EndScreen>(null, Play);
                var result = PlaybackService.currentResult;
                Assert.True(result.PunchCount >= 8, $"{result.PunchCount} hits");
                Assert.True(result.PlaytimeSeconds >= 20, $"{result.PlaytimeSeconds} s played");
                var workout = (await me.Http.GetFromJsonAsync<JsonObject>(Api + "/workouts/trainer"))["workouts"].AsArray().Single();
                Assert.Equal(result.ResultId, (int)workout["workoutId"]);
                Assert.Equal(result.Score, (int)workout["score"]);
                await host.WaitUntil(() => PageText.Texts(end).Contains(result.Score.ToString("n0")), () => $"the score {result.Score} on EndScreen");
            }
            finally
            {
                await Disconnect();
            }
        }

        /// <summary>J19: freestyle on the stopwatch: the head unit paired through DeviceSelect, its punches counted, the workout saved as
        /// freestyle; EndScreen_Freestyle shows the punches per minute and the streak.</summary>
        [Fact]
        public async Task FreestyleCountsTheUnitsPunchesAndSaves()
        {
            var me = await Member();
            try
            {
                var home = await LogIn(me.Email);
                await OpenTile(home, "FREESTYLE");
                await host.WaitForPage<DeviceSelect>();
                var freestyle = await host.WaitForPage<Playback_Freestyle>(p => PageText.Texts(p).Contains("STOPWATCH"), Play);
                var vm = (Playback_FreestyleViewModel)freestyle.BindingContext;
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(freestyle, b => b.Text == "STOPWATCH")));
                await host.WaitUntil(() => vm.PunchCount >= 8, () => "eight punches", Play);
                await host.OnMain(() => Ui.TapText(freestyle, "END WORKOUT"));

                var end = await host.WaitForPage<EndScreen_Freestyle>(null, Play);
                var result = PlaybackService.currentResult;
                Assert.True(result.PunchCount >= 8 && result.BestStreak >= 8, $"{result.PunchCount} punches, best streak {result.BestStreak}");
                var workout = (await me.Http.GetFromJsonAsync<JsonObject>(Api + "/workouts/freestyle"))["workouts"].AsArray().Single();
                Assert.Equal(result.ResultId, (int)workout["workoutId"]);
                Assert.Equal(result.PunchCount, (int)workout["punchesThrown"]);
                var ppm = (result.PunchCount / (result.PlaytimeSeconds / 60f)).ToString("n0");
                await host.WaitUntil(() => PageText.Texts(end) is var t && t.Contains(ppm) && t.Contains(result.BestStreak.ToString()), () => $"{ppm} punches a minute and the streak {result.BestStreak}");
            }
            finally
            {
                await Disconnect();
            }
        }

        /// <summary>
        /// J20: a playlist of two punch tracks with a 3 s delay: after the first, EndScreen shows its result and moves on to the second by
        /// itself; the last EndScreen ranks the member against another member who played the track (ALL) and against whom they follow
        /// (FOLLOWING), and Play Again opens the track again.
        /// </summary>
        [Fact]
        public async Task EndScreenAdvancesThePlaylistAndShowsLeaderboards()
        {
            var rival = await Member();
            (await rival.Http.PostAsJsonAsync(Api + "/workouts/quickplay/102", new { completedAt = DateTime.UtcNow.ToString("o"), playTimeSeconds = 16,
                punchesThrown = 12, punchesHit = 12, percent = 100, score = 900, maxCombo = 12, difficulty = 0, deviceType = "HS3200" })).EnsureSuccessStatusCode();
            var me = await Member();
            try
            {
                var home = await LogIn(me.Email);
                await OpenTile(home, "PUNCH TRACKS");
                var select = await PlayTracks("Opening Bell", "Jab Street");
                await host.OnMain(() => Ui.TapText(select, "3 sec"));
                await PairAndStart(select, "Play 2 Tracks");

                var first = await host.WaitForPage<Playback_PunchTracks>(null, Play);
                var firstEnd = await host.WaitForPage<EndScreen>(p => PageText.Texts(p).Contains("Up Next"), Play);
                Assert.Equal("Opening Bell", ((EndScreenViewModel)firstEnd.BindingContext).TrackName);
                View Proceed(Page page) => Ui.Find<View>(page, v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any(t => t.Command == ((EndScreenViewModel)page.BindingContext).ProceedCommand));
                await host.WaitUntil(() => Proceed(firstEnd).HeightRequest > 0, () => "the proceed button mid-playlist");
                await host.WaitForPage<Playback_PunchTracks>(p => p != first, Play);
                var end = await host.WaitForPage<EndScreen>(p => p != firstEnd, Play);
                var vm = (EndScreenViewModel)end.BindingContext;
                Assert.Equal("Jab Street", vm.TrackName);

                // The member alone is no FOLLOWING board; the rival is followed from the in-depth leaderboard, back on EndScreen both rank there.
                await host.WaitUntil(() => PageText.Texts(end) is var t && t.Contains("ALL (2)") && t.Contains("FOLLOWING (0)"), () => "ALL (2) and FOLLOWING (0)", Play);
                Assert.Equal(new[] { rival.Name, me.Name }, vm.DisplayLeaderboard.Select(u => u.profileDisplayName));
                Assert.Equal(0, Proceed(end).HeightRequest);
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(end, b => b.Command == vm.InDepthLeaderboardCommand)));
                var board = await host.WaitForPage<InDepthLeaderboard>(p => Ui.All(p).OfType<LeaderboardEntry>().Any(e => e.Entry.profileDisplayName == rival.Name));
                await host.OnMain(() => Ui.Tap(Ui.All(board).OfType<LeaderboardEntry>().Single(e => e.Entry.profileDisplayName == rival.Name).FindByName<Button>("followButton")));
                for (var clock = System.Diagnostics.Stopwatch.StartNew(); (await me.Http.GetFromJsonAsync<JsonObject>(Api + "/profiles/follow"))["following"].AsArray().Count == 0; await Task.Delay(100))
                    Assert.True(clock.Elapsed < AppHost.DefaultTimeout, "the rival not followed");
                await host.OnMain(() => Ui.Tap(Ui.Find<LBBackButton>(board)));
                end = await host.WaitForPage<EndScreen>(p => PageText.Texts(p).Contains("FOLLOWING (2)"), Play);
                vm = (EndScreenViewModel)end.BindingContext;
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(end, b => b.Command == vm.LeaderboardFollowingCommand)));
                await host.WaitUntil(() => vm.DisplayLeaderboard == vm.FollowOnlyLeaderboard && vm.DisplayLeaderboard.Count == 2, () => "the FOLLOWING board");
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(end, b => b.Command == vm.LeaderboardAllCommand)));
                await host.WaitUntil(() => vm.DisplayLeaderboard == vm.AllLeaderboard, () => "the ALL board");

                // The good-hits toggle flips the member's preference; a suggested track opens DifficultySelect with it, back returns here.
                var fraction = vm.GoodHitsFraction;
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(end, b => b.Command == vm.GoodHitsFractionPercentCommand)));
                Assert.NotEqual(fraction, vm.GoodHitsFraction);
                await host.WaitUntil(() => vm.SuggestedContent1 != null && ((System.Windows.Input.ICommand)vm.PlaySuggetedContentCommand).CanExecute(null), () => "a suggested track");
                var suggested = vm.SuggestedContent1.Name;
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(end, b => b.Command == vm.PlaySuggetedContentCommand && b.Text == suggested)));
                var chosen = await host.WaitForPage<DifficultySelect>(p => PageText.Texts(p).Contains("Start Workout"));
                Assert.Equal(suggested, ContentSelection.SelectedSongs.Single().Track.Name);
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(chosen, x => x.Command == ((TopBarViewModelBase)chosen.BindingContext).BackCommand)));
                await host.WaitForPage<EndScreen>(p => p == end);

                await host.WaitUntil(() => vm.ShowPlayAgainButton);
                await TapEndScreen(end, vm.PlayAgainCommand);
                await host.WaitForPage<DifficultySelect>(p => PageText.Texts(p).Contains("Start Workout"));
                Assert.Equal("Jab Street", ContentSelection.SelectedSongs.Single().Track.Name);
            }
            finally
            {
                await Disconnect();
            }
        }

        /// <summary>J21: from the end screen of a saved punch track, PersonalProgress writes the workout's share image through
        /// Files.GetFullPath and hands it to the phone's share sheet.</summary>
        [Fact]
        public async Task ShareWritesTheSocialImageAndSharesIt()
        {
            var me = await Member();
            var console = Console.Out;
            var printed = new System.IO.StringWriter();
            try
            {
                var home = await LogIn(me.Email);
                await OpenTile(home, "PUNCH TRACKS");
                await PairAndStart(await PlayTracks("Opening Bell"));
                var end = await host.WaitForPage<EndScreen>(null, Play);
                var vm = (EndScreenViewModel)end.BindingContext;
                await host.WaitUntil(() => vm.ShowShareToSocialButton);
                await TapEndScreen(end, vm.ShareToSocialCommand);

                var share = await host.WaitForPage<PersonalProgress>();
                Console.SetOut(printed);
                await host.OnMain(() => Ui.Tap(Ui.Find<View>(share, v => v.GetType().GetProperty("Command")?.GetValue(v) == ((PersonalProgressViewModel)share.BindingContext).ShareToSocialCommand)));
                await host.WaitUntil(() => printed.ToString().Contains("Share: "), () => "the share sheet");

                var path = printed.ToString().Split("Share: ")[1].Trim();
                Assert.Equal(Files.GetFullPath("GalnovikShare.png"), path);
                Assert.Equal(await me.Http.GetByteArrayAsync(PlaybackService.currentResult.SocialImages[0]), System.IO.File.ReadAllBytes(path));
            }
            finally
            {
                Console.SetOut(console);
                await Disconnect();
            }
        }

        /// <summary>J18 on GO: the trainer class with the GO trackers (Playback_GO_Video): the trackers' punches on the class's notes score
        /// and the workout is saved as a trainer workout.</summary>
        [Fact]
        public async Task TrainerClassOnGOTrackersIsScoredAndSaved()
        {
            var me = await Member();
            try
            {
                var home = await LogIn(me.Email, "Go");
                await OpenTile(home, "TRAINER CLASSES");
                var select = await PairGO(await SelectWorkout("Fundamentals Flow"));
                await host.OnMain(() => Ui.TapText(select, "Start Workout"));

                var playing = await host.WaitForPage<Playback_GO_Video>(null, Play);
                var punched = await HitNotes(playing, PunchWithGO);

                await host.WaitForPage<EndScreen>(null, Play);
                var result = PlaybackService.currentResult;
                Assert.True(punched >= 8, $"{punched} notes punched");
                Assert.True(result.PunchCount >= punched - 1, $"{result.PunchCount} of {punched} punches scored");
                var workout = (await me.Http.GetFromJsonAsync<JsonObject>(Api + "/workouts/trainer"))["workouts"].AsArray().Single();
                Assert.Equal(result.ResultId, (int)workout["workoutId"]);
                Assert.Equal(result.PunchCount, (int)workout["punchesHit"]);
            }
            finally
            {
                await Disconnect();
            }
        }

        /// <summary>J18's other ends: an intro video needs no device, is saved and returns Home; a build &amp; restore class is saved to its own
        /// route and shows EndScreen.</summary>
        [Fact]
        public async Task IntroReturnsHomeAndBuildAndRestoreIsSaved()
        {
            var me = await Member();
            try
            {
                var home = await LogIn(me.Email);
                await host.WaitUntil(() => Ui.ItemView(home, d => d is ContentBucketItem i && i.Content.Name == "The Jab") != null, () => "The Jab on Home", Play);
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(Ui.ItemView(home, d => d is ContentBucketItem i && i.Content.Name == "The Jab"))));
                var select = await host.WaitForPage<DifficultySelect>(p => PageText.Texts(p).Contains("Start Workout"));
                await host.OnMain(() => Ui.TapText(select, "Start Workout"));
                var intro = await host.WaitForPage<Playback_Video>(null, Play);
                home = await host.WaitForPage<Home>(null, Play);

                await OpenTile(home, "STRENGTH");
                await PairAndStart(await SelectWorkout("Core Builder"));
                await host.WaitForPage<Playback_Video>(p => p != intro, Play);
                await host.WaitForPage<EndScreen>(null, Play);
                var workout = (await me.Http.GetFromJsonAsync<JsonObject>(Api + "/workouts/build_and_restore"))["workouts"].AsArray().Single();
                Assert.Equal(PlaybackService.currentResult.ResultId, (int)workout["workoutId"]);
                Assert.True((int)workout["playTimeSeconds"] >= 18, $"{workout["playTimeSeconds"]} s saved");
            }
            finally
            {
                await Disconnect();
            }
        }
    }
}
