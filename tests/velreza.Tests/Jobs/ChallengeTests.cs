using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Galnovik;
using Galnovik.Services.Content;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.User;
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
    /// <summary>The challenges: the hub, creating, accepting and playing 1v1 matches, community challenges (J28–J31).</summary>
    [Collection("App")]
    public class ChallengeTests
    {
        const string Password = "Punch-2024x";
        static string Api => Environment.GetEnvironmentVariable("GALNOVIK_API_URL");
        static readonly TimeSpan Play = TimeSpan.FromSeconds(90);
        readonly AppHost host;

        public ChallengeTests(AppHost host)
        {
            this.host = host;
        }

        /// <summary>A member signed up on the server: name, e-mail, uuid and a client holding its access token (what they do on their own phone).</summary>
        record Fighter(string Name, string Email, string Uuid, HttpClient Http);

        static async Task<Fighter> Member(string prefix)
        {
            var name = prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
            var email = name + "@example.com";
            var http = new HttpClient();
            var signup = await (await http.PostAsJsonAsync(Api + "/auth/signup", new { email, password = Password, displayName = name, firstName = "Pat", lastName = "Boxer" }))
                .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonObject>();
            var login = await (await http.PostAsJsonAsync(Api + "/auth/refresh", new { email, refreshToken = (string)signup["refresh"] }))
                .Content.ReadFromJsonAsync<JsonObject>();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)login["accessToken"]);
            return new Fighter(name, email, (string)login["uuid"], http);
        }

        /// <summary>The member played a punch track (on their phone): the saved workout's id.</summary>
        static async Task<int> Played(Fighter who, string contentId, int score) =>
            (int)(await (await who.Http.PostAsJsonAsync(Api + "/workouts/quickplay/" + contentId, new
            {
                completedAt = DateTime.UtcNow.ToString("o"), playTimeSeconds = 12, punchesThrown = 12, punchesHit = 10, percent = 80, score,
                maxCombo = 10, difficulty = 0, deviceType = "HS3200",
            })).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonObject>())["workoutId"];

        /// <summary>The member challenges another with a saved workout: the match's id.</summary>
        static async Task<int> Challenged(Fighter from, Fighter to, int workoutId)
        {
            (await from.Http.PostAsJsonAsync(Api + "/challenges/p2p", new { challengedUuid = to.Uuid, challengerWorkoutId = workoutId })).EnsureSuccessStatusCode();
            var sent = await from.Http.GetFromJsonAsync<JsonObject>(Api + "/challenges/p2p");
            return sent["challenges"].AsArray().Select(m => (int)m["id"]).Max();
        }

        /// <summary>What <paramref name="get"/> reads from the server once it is there (bounded).</summary>
        static async Task<JsonNode> OnServer(Func<Task<JsonNode>> get)
        {
            for (var clock = System.Diagnostics.Stopwatch.StartNew(); clock.Elapsed < AppHost.DefaultTimeout; await Task.Delay(200))
                if (await get() is { } found)
                    return found;
            throw new TimeoutException("Not on the server.");
        }

        static async Task<JsonNode> MatchOnServer(Fighter who, int id) =>
            (await who.Http.GetFromJsonAsync<JsonObject>(Api + "/challenges/p2p"))["challenges"].AsArray().Single(m => (int)m["id"] == id);

        /// <summary>The member opens the app and logs in through UserSelect and Login; the app opens on Home.</summary>
        async Task<Home> LogIn(string email)
        {
            await host.Launch();
            var users = await host.WaitForPage<UserSelect>();
            await host.WaitUntil(() => Ui.PageTo(users, "Add Profile"), () => "Add Profile");
            await host.OnMain(() => Ui.Find<Picker>(users).SelectedItem = "Galnovik");
            await host.OnMain(() => Ui.TapText(users, "Add Profile"));
            await host.WaitUntil(() => PageText.Texts(users).Contains("LOG IN"));
            await host.OnMain(() => Ui.TapText(users, "LOG IN"));
            var login = await host.WaitForPage<Login>();
            await host.OnMain(() =>
            {
                Ui.Type(login, "Email", email);
                Ui.Type(login, "Password", Password);
            });
            // The button is enabled once the typed e-mail and password are checked (on the main loop).
            await host.WaitUntil(() => Ui.Find<Button>(login, b => b.Command == ((LoginViewModel)login.BindingContext).SignInCommand).IsEnabled);
            await host.OnMain(() => Ui.TapText(login, "Log In"));
            var home = await host.WaitForPage<Home>(null, Play);
            // The welcome popup for a returning member: they put it off.
            await host.WaitUntil(() => PageText.Texts(home).Contains("Complete Later"), () => "the welcome popup");
            await host.OnMain(() => Ui.TapText(home, "Complete Later"));
            await host.WaitUntil(() => PageText.Texts(home).Contains("Yes, leave questionnaire"));
            await host.OnMain(() => Ui.TapText(home, "Yes, leave questionnaire"));
            await host.WaitUntil(() => !((HomeViewModel)home.BindingContext).ShowWelcomePopup);
            // After a workout in this session (an earlier test's, here), Home also asks the member, never asked before, for a review.
            if (PlaybackService.completedContentThisSession)
                await AnswerReviewPrompt();
            return home;
        }

        /// <summary>Home asks "Enjoying Galnovik?": the member says yes.</summary>
        async Task AnswerReviewPrompt()
        {
            Assert.Equal("Enjoying Galnovik?", (await host.WaitForDialog()).Title);
            await host.Answer("Yes");
        }

        /// <summary>Opens the challenges hub from the bottom bar.</summary>
        async Task<ChallengesHub> OpenHub(Page from)
        {
            await host.OnMain(() => Ui.TapText(from, "CHALLENGES"));
            return await host.WaitForPage<ChallengesHub>();
        }

        /// <summary>The hub's card of the match <paramref name="challenger"/> sent.</summary>
        static View Card(Page hub, string challenger) => Ui.ItemView(hub, d => d is Match m && m.challengerDisplayName == challenger);

        static IBluetoothService Devices => ContainerLocator.Container.Resolve<IBluetoothService>();

        /// <summary>Disconnects the head unit the test paired, so the next test starts with no device.</summary>
        Task Disconnect() => host.OnMain(() =>
        {
            if (Devices.HeadUnitTransport.Connected)
                Devices.HeadUnitTransport.Disconnect();
        });

        /// <summary>From DifficultySelect (or MatchPreplay): pairs the head unit if needed, starts and plays the track; the end screen opens.</summary>
        async Task<EndScreen> PlayOnHeadUnit(string start)
        {
            var page = await host.CurrentPage();
            await host.WaitUntil(() => PageText.Texts(page).Any(t => t == start || t == "Pair Galnovik"), () => $"\"{start}\" or \"Pair Galnovik\"");
            if (await host.OnMain(() => PageText.Texts(page).Contains("Pair Galnovik")))
            {
                await host.OnMain(() => Ui.TapText(page, "Pair Galnovik"));
                await host.WaitForPage<DeviceSelect>();
                page = await host.WaitForPage<Page>(p => p.GetType() == page.GetType() && PageText.Texts(p).Contains(start), Play);
            }
            await host.OnMain(() => Ui.TapText(page, start));
            await host.WaitForPage<Playback_PunchTracks>(null, Play);
            return await host.WaitForPage<EndScreen>(null, Play);
        }

        /// <summary>J28: the hub lists the open matches sent to the member and the community challenges (the bottom bar's dot tells of new ones);
        /// following-only narrows the list; a declined match leaves it and the explainer shows; a finished match opens its result.</summary>
        [Fact]
        public async Task HubListsMatchesFiltersDeclinesAndShowsResults()
        {
            var a = await Member("cha");
            var b = await Member("chb");
            var c = await Member("chc");
            (await b.Http.PutAsync(Api + "/profiles/follow/" + a.Uuid, new StringContent(a.Uuid))).EnsureSuccessStatusCode();
            var fromA = await Challenged(a, b, await Played(a, "101", 300));
            await Challenged(c, b, await Played(c, "101", 200));
            // A finished match: b beat a's score on Jab Street.
            var finished = await Challenged(a, b, await Played(a, "102", 100));
            (await b.Http.PutAsJsonAsync(Api + "/challenges/p2p", new { id = finished, status = "COMPLETED", workoutId = await Played(b, "102", 400) })).EnsureSuccessStatusCode();

            // A fresh start of the app: its once-a-minute check for new matches has not run yet.
            typeof(BottomBarViewModelBase).GetField("lastChallengeCheck", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            var home = await LogIn(b.Email);
            await host.WaitUntil(() => Ui.Find<SVGImage>(home, i => i.ResourceId == "velreza.Images.Shapes.Dot.svg") != null, () => "the new-challenge dot");

            var hub = await OpenHub(home);
            await host.WaitUntil(() => Card(hub, a.Name) != null && Card(hub, c.Name) != null
                && Ui.ItemView(hub, d => d is CommunityChallenge x && x.name == "Two-Track Round") != null, () => "both open matches and the community challenges", Play);
            Assert.Null(Card(hub, b.Name));
            Assert.Contains("SCORE TO BEAT", await host.Texts(hub));

            await host.OnMain(() => Ui.TapText(hub, "Following Only"));
            await host.WaitUntil(() => Card(hub, c.Name) == null && Card(hub, a.Name) != null, () => "only the match from a followed member");

            await host.OnMain(() => Ui.TapText(Card(hub, a.Name), "Decline"));
            await host.WaitUntil(() => Card(hub, a.Name) == null && PageText.Texts(hub).Contains("Introducing Matches:")
                && PageText.Texts(hub).Contains("Matches sent to you by other Fighters will appear here."), () => "the explainer instead of the declined match");
            Assert.Equal("DECLINED", (string)(await MatchOnServer(b, fromA))["status"]);

            await host.OnMain(() => Ui.TapText(hub, "Following Only"));
            await host.WaitUntil(() => Card(hub, c.Name) != null, () => "the match from the member not followed");

            await host.OnMain(() => Ui.TapText(hub, "COMPLETED"));
            await host.WaitUntil(() => Card(hub, a.Name) is { } card && ((Match)card.BindingContext).id == finished && Card(hub, c.Name) == null, () => "the finished match");
            var vm = (ChallengesHubViewModel)hub.BindingContext;
            await host.OnMain(() => Ui.Tap(Ui.Find<Button>(Card(hub, a.Name), x => x.Command == vm.ViewResultCommand)));
            var end = await host.WaitForPage<EndScreen>();
            var endVm = (EndScreenViewModel)end.BindingContext;
            Assert.True(endVm.HasMatchTab && endVm.MatchTab);
            Assert.True(endVm.ChallengedWon && !endVm.ChallengerWon);
            Assert.Equal(400, PlaybackService.currentResult.Score);
        }

        /// <summary>J29: from the end screen of a saved workout the member challenges a member they follow; the match is on the server,
        /// and the other member finds it in their hub.</summary>
        [Fact]
        public async Task EndScreenCreatesMatchesForFollowedMembers()
        {
            var a = await Member("cha");
            var b = await Member("chb");
            (await a.Http.PutAsync(Api + "/profiles/follow/" + b.Uuid, new StringContent(b.Uuid))).EnsureSuccessStatusCode();
            try
            {
                var home = await LogIn(a.Email);
                await host.WaitUntil(() => Ui.ItemView(home, d => d is ContentBucketItem i && i.Content.Name == "Opening Bell") != null, () => "Opening Bell on Home", Play);
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(Ui.ItemView(home, d => d is ContentBucketItem i && i.Content.Name == "Opening Bell"))));
                await host.WaitForPage<DifficultySelect>();
                var end = await PlayOnHeadUnit("Start Workout");
                var endVm = (EndScreenViewModel)end.BindingContext;
                var result = PlaybackService.currentResult;
                Assert.True(result.ResultId > 0);

                await host.WaitUntil(() => endVm.ShowCreateMatchButton);
                await host.OnMain(() => Ui.Tap(Ui.Find<View>(end, v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any(t => t.Command == endVm.CreateMatchCommand))));
                var create = await host.WaitForPage<CreateMatch>(p => PageText.Texts(p).Contains(b.Name));
                await host.OnMain(() => Ui.Tap(Ui.ItemView(create, d => d is UserListItem u && u.uuid == b.Uuid).FindByName<Button>("followButton")));
                await host.WaitUntil(() => PageText.Texts(create).Contains("Send 1 Match"), () => "Send 1 Match");
                await host.OnMain(() => Ui.TapText(create, "Send 1 Match"));
                await host.WaitUntil(() => PageText.Texts(create).Contains("Matches Sent!"));

                // The button says so as the matches go out.
                var match = await OnServer(async () => (await b.Http.GetFromJsonAsync<JsonObject>(Api + "/challenges/p2p?status=Waiting"))["challenges"].AsArray().SingleOrDefault());
                Assert.Equal(a.Uuid, (string)match["challengerUuid"]);
                Assert.Equal(result.ResultId, (int)match["challengerWorkoutId"]);

                // The app is closed (its connection with it) and b opens it.
                await Disconnect();
                var hub = await OpenHub(await LogIn(b.Email));
                await host.WaitUntil(() => Card(hub, a.Name) != null && PageText.Texts(hub).Contains(result.Score.ToString("n0")), () => "a's match and score to beat", Play);
            }
            finally
            {
                await Disconnect();
            }
        }

        /// <summary>J30: the challenged member accepts the match, sees the score to beat and their record against the challenger, plays it on the
        /// head unit; the match completes with that workout and the end screen's match tab shows them as the winner.</summary>
        [Fact]
        public async Task ChallengedMemberAcceptsPlaysAndWinsTheMatch()
        {
            var a = await Member("cha");
            var b = await Member("chb");
            // Their record so far: a won a match on Jab Street.
            var earlier = await Challenged(a, b, await Played(a, "102", 900));
            (await b.Http.PutAsJsonAsync(Api + "/challenges/p2p", new { id = earlier, status = "COMPLETED", workoutId = await Played(b, "102", 100) })).EnsureSuccessStatusCode();
            var id = await Challenged(a, b, await Played(a, "101", 10));
            try
            {
                var hub = await OpenHub(await LogIn(b.Email));
                await host.WaitUntil(() => Card(hub, a.Name) != null, () => "a's match", Play);
                await host.OnMain(() => Ui.TapText(Card(hub, a.Name), "View Match"));
                await host.WaitForPage<MatchPreplay>(p => PageText.Texts(p) is var t && t.Contains("10") && t.Contains("0 Wins") && t.Contains("1 Win")
                    && t.Contains(a.Name) && t.Contains("Opening Bell"));

                var end = await PlayOnHeadUnit("Start Match");
                var endVm = (EndScreenViewModel)end.BindingContext;
                await host.WaitUntil(() => endVm.HasMatchTab && endVm.MatchTab, () => "the match tab");
                Assert.True(endVm.ChallengedWon && !endVm.ChallengerWon);
                var match = await MatchOnServer(b, id);
                Assert.Equal("COMPLETED", (string)match["status"]);
                Assert.Equal(b.Uuid, (string)match["winnerUuid"]);
                Assert.Equal(PlaybackService.currentResult.ResultId, (int)match["challengedWorkoutId"]);
            }
            finally
            {
                await Disconnect();
            }
        }

        /// <summary>J31: a community round from Home: its two tracks are played on the head unit, the round completes and shows its
        /// progress and leaderboard; a ranked member's public profile opens their challenge history; a completion challenge from the hub is joined.</summary>
        [Fact]
        public async Task CommunityRoundIsPlayedAndRankedAndACompletionChallengeJoined()
        {
            var a = await Member("cha");
            var b = await Member("chb");
            // b finished the round earlier and took part in every other community challenge.
            (await b.Http.PutAsJsonAsync(Api + "/challenges/community/1/complete", new { workouts = new[] { await Played(b, "101", 50), await Played(b, "102", 60) } })).EnsureSuccessStatusCode();
            for (var id = 2; id <= 10; id++)
                (await b.Http.PutAsync(Api + $"/challenges/community/{id}/join", null)).EnsureSuccessStatusCode();
            try
            {
                var askedForReview = PlaybackService.completedContentThisSession;
                var home = await LogIn(a.Email);
                // The member pairs the head unit first, from a track's preplay.
                await host.WaitUntil(() => Ui.ItemView(home, d => d is ContentBucketItem i && i.Content.Name == "Opening Bell") != null, () => "Opening Bell on Home", Play);
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(Ui.ItemView(home, d => d is ContentBucketItem i && i.Content.Name == "Opening Bell"))));
                var select = await host.WaitForPage<DifficultySelect>(p => PageText.Texts(p).Contains("Pair Galnovik"));
                await host.OnMain(() => Ui.TapText(select, "Pair Galnovik"));
                await host.WaitForPage<DeviceSelect>();
                select = await host.WaitForPage<DifficultySelect>(p => PageText.Texts(p).Contains("Start Workout"), Play);
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(select, x => x.Command == ((TopBarViewModelBase)select.BindingContext).BackCommand)));
                home = await host.WaitForPage<Home>();

                await host.WaitUntil(() => Ui.ItemView(home, d => d is CommunityChallenge x && x.name == "Two-Track Round") != null, () => "the round on Home", Play);
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(Ui.ItemView(home, d => d is CommunityChallenge x && x.name == "Two-Track Round"))));
                var description = await host.WaitForPage<CommunityChallengeDescription>(p => PageText.Texts(p) is var t && t.Contains("Two-Track Round") && t.Contains("Continue"));
                await host.OnMain(() => Ui.TapText(description, "Continue"));
                await host.WaitForPage<DifficultySelect>();
                await PlayOnHeadUnit("Play 2 Tracks");
                // The round's second track follows by itself.
                await host.WaitForPage<Playback_PunchTracks>(null, Play);
                var end = await host.WaitForPage<EndScreen>(p => PageText.Texts(p).Contains("View Round Results"), Play);
                await host.OnMain(() => Ui.TapText(end, "View Round Results"));

                description = await host.WaitForPage<CommunityChallengeDescription>(p => PageText.Texts(p).Contains("Challenge Completed!"));
                await host.WaitUntil(() => PageText.Texts(description) is var t && t.Contains(a.Name) && t.Contains(b.Name), () => "both members on the round's leaderboard");
                var round = await a.Http.GetFromJsonAsync<JsonObject>(Api + "/challenges/community/1?difficulty=0");
                Assert.Equal(100, (int)round["results"][0]["percentComplete"]);

                // b's public profile, from the leaderboard: their challenges (nine, then one for the whole history) open the history.
                await host.OnMain(() => Ui.TapText(description, b.Name));
                var profile = await host.WaitForPage<PublicProfile>();
                await host.WaitUntil(() => Ui.ItemView(profile, d => d is CommunityChallenge x && x.ImageSrc is not string) != null, () => "b's community challenges", Play);
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(Ui.ItemView(profile, d => d is CommunityChallenge x && x.ImageSrc is not string))));
                var history = await host.WaitForPage<velreza.Views.CommunityChallengeHistory>();
                Assert.Equal(10, await host.OnMain(() => Ui.All(history).OfType<CommunityChallengeTile>().Count()));
                foreach (var back in new Page[] { history, profile })
                    await host.OnMain(() => Ui.Tap(Ui.Find<Button>(back, x => x.Command == ((TopBarViewModelBase)back.BindingContext).BackCommand)));
                description = await host.WaitForPage<CommunityChallengeDescription>();

                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(description, x => x.Command == ((TopBarViewModelBase)description.BindingContext).BackCommand)));
                home = await host.WaitForPage<Home>();
                // Once a workout is done, Home asks for a review (if it hasn't at the login).
                if (!askedForReview)
                    await AnswerReviewPrompt();
                var hub = await OpenHub(home);
                await host.WaitUntil(() => Ui.ItemView(hub, d => d is CommunityChallenge x && x.name == "Five Workout Week") != null, () => "the completion challenge in the hub", Play);
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(Ui.ItemView(hub, d => d is CommunityChallenge x && x.name == "Five Workout Week"))));
                description = await host.WaitForPage<CommunityChallengeDescription>(p => PageText.Texts(p).Contains("Join Challenge"));
                await host.OnMain(() => Ui.TapText(description, "Join Challenge"));
                await host.WaitUntil(() => PageText.Texts(description) is var t && t.Contains("Challenge Accepted!") && t.Contains("0/5 COMPLETED"), () => "the joined challenge");
                Assert.Single((await a.Http.GetFromJsonAsync<JsonObject>(Api + "/challenges/community/2?difficulty=0"))["results"].AsArray());
            }
            finally
            {
                await Disconnect();
            }
        }
    }
}
