using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services.User;
using Prism.Ioc;
using SkiaSharp;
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
    /// <summary>The profile and the social jobs: profile, punch goal, editing the profile and its picture, followers, public profiles, leaderboards (J22–J27).</summary>
    [Collection("App")]
    public class ProfileTests
    {
        const string Password = "Punch-2024x";
        static string Api => Environment.GetEnvironmentVariable("GALNOVIK_API_URL");
        readonly AppHost host;

        public ProfileTests(AppHost host)
        {
            this.host = host;
        }

        /// <summary>A member signed up on the server (from another phone): name, e-mail, uuid and a client holding its access token.</summary>
        static async Task<(string Name, string Email, string Uuid, HttpClient Http)> Member(string prefix)
        {
            var name = prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
            var email = name + "@example.com";
            var http = new HttpClient();
            var signup = await (await http.PostAsJsonAsync(Api + "/auth/signup", new { email, password = Password, displayName = name, firstName = "Pat", lastName = "Boxer" }))
                .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonObject>();
            var login = await (await http.PostAsJsonAsync(Api + "/auth/refresh", new { email, refreshToken = (string)signup["refresh"] }))
                .Content.ReadFromJsonAsync<JsonObject>();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)login["accessToken"]);
            return (name, email, (string)login["uuid"], http);
        }

        /// <summary>The member logs in on this phone through UserSelect and Login; the app opens on Home.</summary>
        async Task<Home> LogIn(string email)
        {
            await host.Launch();
            var users = await host.WaitForPage<UserSelect>(p => PageText.Texts(p).Contains("Add Profile") || PageText.Texts(p).Contains(">"));
            // Profiles saved on this phone before: "Add Profile" follows them, on the last page.
            for (var page = 0; page < 20 && !(await host.Texts(users)).Contains("Add Profile"); page++)
            {
                await host.OnMain(() => Ui.TapText(users, ">"));
                await Task.Delay(200);
            }
            await host.OnMain(() => Ui.TapText(users, "Add Profile"));
            await host.OnMain(() => Ui.TapText(users, "LOG IN"));
            var login = await host.WaitForPage<Login>();
            await host.OnMain(() =>
            {
                Ui.Type(login, "Email", email);
                Ui.Type(login, "Password", Password);
            });
            await host.OnMain(() => Ui.TapText(login, "Log In"));
            var home = await host.WaitForPage<Home>();
            // The returning member's welcome popup (it holds navigation until shown) is put off.
            await host.WaitUntil(() => PageText.Texts(home).Contains("Welcome back!"), () => "the welcome popup");
            await host.OnMain(() => Ui.TapText(home, "Complete Later"));
            await host.OnMain(() => Ui.TapText(home, "Yes, leave questionnaire"));
            await host.WaitUntil(() => !((HomeViewModel)home.BindingContext).ShowWelcomePopup);
            return home;
        }

        /// <summary>Saves a finished workout through the app's own WorkoutHistory service, as the playback pages do at the end.</summary>
        Task<AddWorkoutResponse> SaveSong(string contentId, int score, DateTime completedAt) => host.OnMain(() =>
            ContainerLocator.Container.Resolve<IUserService>().WorkoutHistory.SaveQuickplayWorkout(contentId, new AddQuickplayWorkoutRequest
            {
                completedAt = completedAt.ToString("o"), playTimeSeconds = 60, punchesThrown = 40, punchesHit = score / 10, percent = 80,
                score = score, maxCombo = 12, deviceId = "0", forceRating = 50, difficulty = 0, deviceType = DeviceType.HS3200.ToString(), caloriesBurned = 9,
            }));

        Task<AddWorkoutResponse> SaveFreestyle(DateTime completedAt) => host.OnMain(() =>
            ContainerLocator.Container.Resolve<IUserService>().WorkoutHistory.SaveFreestyleWorkout(new AddFreestyleWorkoutRequest
            {
                completedAt = completedAt.ToString("o"), playTimeSeconds = 120, punchesThrown = 150, deviceId = "0", forceRating = 40, maxCombo = 20,
                deviceType = DeviceType.HS3200.ToString(), caloriesBurned = 15,
            }));

        /// <summary>Opens the Profile tab from a bottom-bar page and waits for the profile to load.</summary>
        async Task<Profile> OpenProfile(Page page)
        {
            await host.OnMain(() => Ui.Tap(Ui.Find<Button>(page, b => b.AutomationId == "ProfileTabBtn")));
            return await host.WaitForPage<Profile>(Arrived);
        }

        /// <summary>The profile has loaded and finished arriving (its arrival also refreshes the history's filters and sorting).</summary>
        static bool Arrived(Profile page) => ((ProfileViewModel)page.BindingContext).PunchesToday != "-" && GalnovikViewModelBase.CurrentPageName == "Profile";

        /// <summary>A finished song workout of the member of <paramref name="http"/>, saved from their phone: its workout id.</summary>
        static async Task<int> SaveSongOf(HttpClient http, string contentId, int score)
        {
            var saved = await (await http.PostAsJsonAsync(Api + "/workouts/quickplay/" + contentId, new
            {
                completedAt = DateTime.UtcNow.ToString("o"), playTimeSeconds = 60, punchesThrown = 40, punchesHit = 30, percent = 75, score, maxCombo = 9, difficulty = 0, deviceType = "HS3200",
            })).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonObject>();
            return (int)saved["workoutId"];
        }

        /// <summary>What the server holds at <paramref name="route"/> for the member of <paramref name="http"/>.</summary>
        static Task<JsonObject> Stored(HttpClient http, string route) => http.GetFromJsonAsync<JsonObject>(Api + "/" + route);

        /// <summary>The uuids the member of <paramref name="http"/> follows, as the server holds them.</summary>
        static async Task<string[]> FollowingOf(HttpClient http) => (await Stored(http, "profiles/follow"))["Following"].AsArray().Select(f => (string)f["uuid"]).ToArray();

        /// <summary>Waits (bounded) until the server's state meets <paramref name="condition"/>.</summary>
        static async Task ServerUntil(Func<Task<bool>> condition, string waitingFor)
        {
            var clock = Stopwatch.StartNew();
            while (!await condition())
            {
                if (clock.Elapsed > AppHost.DefaultTimeout)
                    throw new TimeoutException($"Waited {clock.Elapsed.TotalSeconds:0} s for {waitingFor} on the server");
                await Task.Delay(100);
            }
        }

        static FollowerListElement Row(Page page, string uuid) => (FollowerListElement)Ui.ItemView(page, d => d is UserListItem u && u.uuid == uuid);

        static LeaderboardEntry Entry(Page page, string name) => Ui.Find<LeaderboardEntry>(page, e => e.FindByName<Label>("nameLabel").Text == name);

        /// <summary>Taps the element bound to <paramref name="command"/> (the code-built end screen's buttons show no text of their own).</summary>
        static void TapBound(Page page, System.Windows.Input.ICommand command) =>
            Ui.Tap(Ui.Find<View>(page, v => v is Button b && b.Command == command || v.GestureRecognizers.OfType<TapGestureRecognizer>().Any(t => t.Command == command)));

        /// <summary>J22: the profile's trends and streak calendar come from the saved workouts; the history lists them, filters, opens a past result and deletes one.</summary>
        [Fact]
        public async Task ProfileShowsTrendsCalendarAndHistory()
        {
            var me = await Member("prof");
            var home = await LogIn(me.Email);
            var now = DateTime.UtcNow;
            await SaveSong("101", 500, now.AddDays(-20));
            await SaveSong("102", 300, now.AddDays(-60));
            await SaveFreestyle(now.AddMinutes(-5));

            var profile = await OpenProfile(home);
            var vm = (ProfileViewModel)profile.BindingContext;
            var texts = await host.Texts(profile);
            foreach (var day in new[] { now, now.AddDays(-20), now.AddDays(-60) })
                Assert.Contains(day.ToString("ddd d"), texts);
            Assert.Contains("Freestyle", texts); // top activity
            Assert.Equal("1", vm.ActivitiesCompleted);
            await host.OnMain(() => Ui.TapText(profile, "30-Days"));
            Assert.Equal("2", vm.ActivitiesCompleted);
            await host.OnMain(() => Ui.TapText(profile, "90-Days"));
            Assert.Equal("3", vm.ActivitiesCompleted);

            // The activity history, newest first; filtered to freestyle.
            await host.OnMain(() => Ui.TapText(profile, "ACTIVITY"));
            await host.WaitUntil(() => PageText.Texts(profile).Contains("Jab Street"), () => "the history");
            Assert.Equal(new[] { "FREESTYLE", "Opening Bell", "Jab Street" },
                vm.ResultsDisplay.Select(r => r.TrackName ?? "FREESTYLE"));
            Assert.False(vm.ShowNoHistory);
            await host.OnMain(() => Ui.Tap(Ui.Find<ChipFilter>(profile).FindByName<Button>("filterButton")));
            var filters = await host.WaitForPage<Filters>(p => PageText.Texts(p).Contains("Activity Type"));
            await host.OnMain(() => Ui.TapText(filters, "Activity Type"));
            await host.OnMain(() => Ui.TapText(filters, "Freestyle"));
            await host.WaitUntil(() => PageText.Texts(filters).Contains("Show 1 Workout"));
            await host.OnMain(() => Ui.TapText(filters, "Show 1 Workout"));
            profile = await host.WaitForPage<Profile>(p => Arrived(p) && ((ProfileViewModel)p.BindingContext).ResultsDisplay.Count == 1);

            // A past result opens the end screen in history mode, and back returns to the history.
            await host.OnMain(() => Ui.Tap(Ui.Find<ProfileResult>(profile).FindByName<Button>("tapButton")));
            var end = await host.WaitForPage<EndScreen_Freestyle>(p => PageText.Texts(p).Contains("Freestyle Finished!"));
            Assert.Contains("150", await host.Texts(end));
            await host.OnMain(() => Ui.Tap(Ui.Find<Button>(Ui.Find<LBBackButton>(end))));
            profile = await host.WaitForPage<Profile>(p => Arrived(p) && PageText.Texts(p).Contains("FREESTYLE"));

            // Deleting asks first, then hides the workout on the server.
            await host.OnMain(() => Ui.Tap(Ui.Find<ProfileResult>(profile).FindByName<Button>("deleteButton")));
            await host.WaitUntil(() => Dialogs.Pending.LastOrDefault()?.Message == "Are you sure you'd like to delete this workout?", () => "the question");
            await host.Answer("Yes");
            await host.WaitUntil(() => !PageText.Texts(profile).Contains("FREESTYLE"), () => "the workout gone");
            await host.WaitUntil(() => ((ProfileViewModel)profile.BindingContext).ShowNoHistory, () => "the empty history");
            var left = await me.Http.GetFromJsonAsync<JsonObject>(Api + "/workouts/freestyle");
            Assert.Empty(left["workouts"].AsArray());

            // A workout with the zero date (it reads as no date) is listed after the dated ones.
            (await me.Http.PostAsJsonAsync(Api + "/workouts/freestyle", new { completedAt = "0001-01-01T00:00:00", playTimeSeconds = 60, punchesThrown = 50, deviceType = "HS3200" })).EnsureSuccessStatusCode();
            await host.OnMain(() => Ui.Tap(Ui.Find<Button>(profile, b => b.AutomationId == "HomeTabBtn")));
            profile = await OpenProfile(await host.WaitForPage<Home>());
            await host.OnMain(() => Ui.TapText(profile, "ACTIVITY"));
            await host.WaitUntil(() => PageText.Texts(profile).Contains("FREESTYLE"), () => "the undated workout");
            Assert.Equal(new[] { "Opening Bell", "Jab Street", "FREESTYLE" }, ((ProfileViewModel)profile.BindingContext).ResultsDisplay.Select(r => r.TrackName ?? "FREESTYLE"));
        }

        /// <summary>J23: a new daily punch goal is stored (with the settings on the server) and shown, the weekly goal 7 × daily, and kept at the next login.</summary>
        [Fact]
        public async Task SetDailyPunchGoalStoresAndShowsGoal()
        {
            var me = await Member("goal");
            var profile = await OpenProfile(await LogIn(me.Email));
            await host.OnMain(() => Ui.TapText(profile, "Set Goal"));
            var goal = await host.WaitForPage<SetDailyPunchGoal>();
            await host.OnMain(() => goal.FindByName<Entry>("input").Text = "1500");
            await host.OnMain(() => Ui.TapText(goal, "Submit"));

            profile = await host.WaitForPage<Profile>(p => PageText.Texts(p).Contains("Daily goal: 1500"));
            Assert.Contains("Weekly goal: 10500", await host.Texts(profile));
            await ServerUntil(async () => (await Stored(me.Http, "profiles/preferences"))["DailyPunchGoal"]?.GetValue<int>() == 1500, "the goal");

            // Logged in again from the saved profile, the goal is kept, on the phone and on the server.
            await host.Launch();
            var users = await host.WaitForPage<UserSelect>();
            await host.WaitUntil(() => Ui.PageTo(users, me.Name), () => me.Name);
            await host.OnMain(() => Ui.TapText(users, me.Name));
            profile = await OpenProfile(await host.WaitForPage<Home>());
            Assert.Contains("Daily goal: 1500", await host.Texts(profile));
            var stored = await Stored(me.Http, "profiles/preferences");
            Assert.Equal((1500, "2.5.275"), (stored["DailyPunchGoal"].GetValue<int>(), (string)stored["SavedAppVersion"]));
        }

        /// <summary>J24: the user name, name, height and location are changed on the server and shown; a user name the server rejects, or a city with no listed state, shows the app's alert.</summary>
        [Fact]
        public async Task EditProfileStoresNameAndRejectsBadUserName()
        {
            var me = await Member("edit");
            // A location saved elsewhere, in a state the app doesn't list.
            (await me.Http.PutAsJsonAsync(Api + "/profiles", new { displayName = me.Name, location = "Toronto, Ontario" })).EnsureSuccessStatusCode();
            var profile = await OpenProfile(await LogIn(me.Email));
            await host.OnMain(() => Ui.TapText(profile, "Edit Profile"));
            var edit = await host.WaitForPage<EditProfile>(p => p.FindByName<Entry>("usernameInput").Text == me.Name);

            await host.OnMain(() => edit.FindByName<Entry>("usernameInput").Text = "no spaces!");
            await host.OnMain(() => Ui.TapText(edit, "Save Changes"));
            // The stored city has no listed state, so the save asks for the state first.
            await host.WaitUntil(() => Dialogs.Pending.LastOrDefault()?.Message == "Please select your state before your city.", () => "the state alert");
            await host.Answer("OK");
            var state = ((EditProfileViewModel)edit.BindingContext).States.First(s => !string.IsNullOrWhiteSpace(s));
            var city = ContainerLocator.Container.Resolve<IUserService>().LocationDB.CitiesByState[state][0];
            await host.OnMain(() => edit.FindByName<Picker>("stateInput").SelectedItem = state);
            await host.OnMain(() => edit.FindByName<AutoSuggestBox>("citySuggester").Text = city);
            await host.OnMain(() => Ui.TapText(edit, "Save Changes"));
            await host.WaitUntil(() => Dialogs.Pending.LastOrDefault()?.Title == "Select New Username", () => "the user name alert");
            await host.Answer("OK");

            // Only inches chosen, no feet.
            var name = "ed" + me.Name.Substring(4);
            await host.OnMain(() =>
            {
                edit.FindByName<Entry>("usernameInput").Text = name;
                edit.FindByName<Entry>("firstNameInput").Text = "Robin";
                edit.FindByName<Picker>("heightInchesInput").SelectedItem = "10 in";
            });
            await host.OnMain(() => Ui.TapText(edit, "Save Changes"));
            await host.WaitForPage<Profile>(p => PageText.Texts(p).Contains(name));
            var stored = await Stored(me.Http, "profiles");
            Assert.Equal((name, "Robin", 25.4, city + ", " + state),
                ((string)stored["displayName"], (string)stored["firstName"], Math.Round(stored["heightCm"].GetValue<double>(), 1), (string)stored["location"]));
        }

        /// <summary>J24: a photo picked from the gallery is cropped, uploaded and shown; removing it uploads the generated avatar.</summary>
        [Fact]
        public async Task EditProfilePictureUploadsCroppedPhotoAndRemovesIt()
        {
            var me = await Member("pic");
            var photo = Path.Combine(Path.GetTempPath(), me.Name + ".png");
            using (var bitmap = new SKBitmap(80, 40))
            {
                bitmap.Erase(SKColors.OrangeRed);
                using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);
                File.WriteAllBytes(photo, data.ToArray());
            }
            var profile = await OpenProfile(await LogIn(me.Email));
            await host.OnMain(() => Ui.TapText(profile, "Edit Profile"));
            var edit = await host.WaitForPage<EditProfile>();
            await host.OnMain(() => Ui.TapText(edit, "Edit Photo"));
            var picture = await host.WaitForPage<EditProfilePicture>();

            Environment.SetEnvironmentVariable("VELREZA_PICK_PHOTO", photo);
            try
            {
                await host.OnMain(() => Ui.TapText(picture, "Select new photo"));
                await host.WaitUntil(() => PageText.Texts(picture).Contains("Accept Changes"), () => "the cropped photo");
            }
            finally
            {
                Environment.SetEnvironmentVariable("VELREZA_PICK_PHOTO", null);
            }
            await host.OnMain(() => Ui.TapText(picture, "Accept Changes"));
            edit = await host.WaitForPage<EditProfile>();
            var url = (string)(await Stored(me.Http, "profiles/" + me.Uuid))["userInfo"]["profileImage"];
            Assert.NotNull(url);
            using (var uploaded = SKBitmap.Decode(await me.Http.GetByteArrayAsync(url)))
                Assert.Equal((320, 320, SKColors.OrangeRed), (uploaded.Width, uploaded.Height, uploaded.GetPixel(160, 160)));
            await host.WaitUntil(() => edit.BindingContext is EditProfileViewModel vm && vm.ProfilePic is UriImageSource shown && shown.Uri.ToString() == url, () => "the new photo shown");

            await host.OnMain(() => Ui.TapText(edit, "Edit Photo"));
            picture = await host.WaitForPage<EditProfilePicture>();
            await host.OnMain(() => Ui.TapText(picture, "Remove photo"));
            await host.OnMain(() => Ui.TapText(picture, "Accept Changes"));
            await host.WaitForPage<EditProfile>();
            url = (string)(await Stored(me.Http, "profiles/" + me.Uuid))["userInfo"]["profileImage"];
            using (var avatar = SKBitmap.Decode(await me.Http.GetByteArrayAsync(url)))
                Assert.Equal(64, avatar.Width); // the avatar service's picture
        }

        /// <summary>J25: followers and following tabs, a member found by display name, followed and unfollowed (on the server and in both lists).</summary>
        [Fact]
        public async Task FollowersSearchFollowAndUnfollow()
        {
            var me = await Member("fan");
            var rival = await Member("rival");
            (await rival.Http.PutAsync(Api + "/profiles/follow/" + me.Uuid, null)).EnsureSuccessStatusCode();
            var profile = await OpenProfile(await LogIn(me.Email));
            await host.WaitUntil(() => PageText.Texts(profile).Contains("1 Followers"), () => "the follower count");
            await host.OnMain(() => Ui.TapText(profile, "1 Followers"));
            var page = await host.WaitForPage<Followers>(p => PageText.Texts(p).Contains(rival.Name));
            Assert.Contains("FOLLOWING (0)", await host.Texts(page));

            // Found by display name and followed from the results.
            var search = page.FindByName<CustomEntry>("searchBar");
            await host.OnMain(() =>
            {
                Ui.Focus(search);
                search.Text = rival.Name;
            });
            await host.WaitUntil(() => Row(page, rival.Uuid) != null, () => "the search result");
            await host.OnMain(() => Ui.Tap(Row(page, rival.Uuid).FindByName<Button>("followButton")));
            await ServerUntil(async () => (await FollowingOf(me.Http)).Contains(rival.Uuid), "the follow");
            await host.OnMain(() => Ui.Tap(page.FindByName<Button>("xButton")));
            await host.OnMain(() => Ui.TapText(page, "FOLLOWING (1)"));
            await host.WaitUntil(() => Row(page, rival.Uuid) != null, () => "the member in Following");

            // Unfollowed from the Following list; the lists show it on the next tab.
            await host.OnMain(() => Ui.Tap(Row(page, rival.Uuid).FindByName<Button>("followButton")));
            await ServerUntil(async () => (await FollowingOf(me.Http)).Length == 0, "the unfollow");
            await host.OnMain(() => Ui.TapText(page, "FOLLOWERS (1)"));
            Assert.Contains("FOLLOWING (0)", await host.Texts(page));
            Assert.NotNull(Row(page, rival.Uuid)); // still a follower
        }

        /// <summary>J26: another member's public profile: their metrics, the follow toggle, the finished matches with them and a match's result.</summary>
        [Fact]
        public async Task PublicProfileShowsMemberMatchesAndResult()
        {
            var me = await Member("pub");
            var rival = await Member("rival");
            var theirs = await SaveSongOf(rival.Http, "101", 700);
            var match = await (await rival.Http.PostAsJsonAsync(Api + "/challenges/p2p", new { challengedUuid = me.Uuid, challengerWorkoutId = theirs }))
                .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonObject>();
            var home = await LogIn(me.Email);
            // The match played on this phone: the workout saved and the match completed, as the playback pages do at the end.
            var mine = await SaveSong("101", 900, DateTime.UtcNow);
            await host.OnMain(() => ContainerLocator.Container.Resolve<IUserService>().WorkoutHistory.UpdateMatch(new UpdateMatchRequest { id = (int)match["id"], status = "COMPLETED", workoutId = mine.workoutId }));
            var profile = await OpenProfile(home);

            // Found through Search, then opened from the result.
            await host.OnMain(() => Ui.TapText(profile, "Search"));
            var followers = await host.WaitForPage<Followers>();
            var search = followers.FindByName<CustomEntry>("searchBar");
            await host.OnMain(() =>
            {
                Ui.Focus(search);
                search.Text = rival.Name;
            });
            await host.WaitUntil(() => Row(followers, rival.Uuid) != null, () => "the search result");
            await host.OnMain(() => Ui.Tap(Row(followers, rival.Uuid).FindByName<Button>("tapUserButton")));
            var page = await host.WaitForPage<PublicProfile>(p => PageText.Texts(p).Contains("YOUR MATCHES WITH " + rival.Name));
            var texts = string.Join(" | ", await host.Texts(page));
            Assert.Contains("TOTAL PUNCHES EVER | TOP GENRE | 40 | Electronic", texts);
            Assert.Contains($"{rival.Name} | 0 Wins | {me.Name} | 1 Win", texts);
            Assert.Contains($"{rival.Name} | {me.Name} | 700 | 900", texts); // the finished match

            // Following them from their profile, and taking it back.
            await host.OnMain(() => Ui.TapText(page, "Follow"));
            var vm = (PublicProfileViewModel)page.BindingContext;
            await ServerUntil(async () => (await FollowingOf(me.Http)).Contains(rival.Uuid), "the follow");
            await host.WaitUntil(() => PageText.Texts(page).Contains("Following") && vm.Followers == 1, () => "the follow shown");
            await host.OnMain(() => Ui.TapText(page, "Following"));
            await ServerUntil(async () => (await FollowingOf(me.Http)).Length == 0, "the unfollow");
            await host.WaitUntil(() => PageText.Texts(page).Contains("Follow") && vm.Followers == 0, () => "the unfollow shown");

            // The finished match opens my result of it.
            var card = await host.OnMain(() => Ui.Find<ChallengeCard>(page));
            await host.OnMain(() => Ui.Tap(Ui.Find<Button>(card, b => b.Command != null)));
            var result = await host.WaitForPage<EndScreen>(p => PageText.Texts(p).Contains("900"));

            // Back on the profile its loading runs again and lists the finished match once.
            var added = 0;
            vm.Matches.CollectionChanged += (s, e) => { if (e.Action == NotifyCollectionChangedAction.Add) added++; };
            await host.OnMain(() => Ui.Tap(Ui.Find<LBBackButton>(result)));
            await host.WaitForPage<PublicProfile>();
            await host.WaitUntil(() => added > 0, () => "the matches loaded again");
            Assert.Single(vm.Matches);
        }

        /// <summary>J27: the full leaderboard from EndScreen and from DifficultySelect, all vs following, and a member's entry opening their public profile.</summary>
        [Fact]
        public async Task InDepthLeaderboardAllFollowingAndMemberProfile()
        {
            var me = await Member("lead");
            var rival = await Member("rival");
            var other = await Member("other");
            await SaveSongOf(rival.Http, "101", 700);
            await SaveSongOf(other.Http, "101", 500);
            var home = await LogIn(me.Email);
            await SaveSong("101", 900, DateTime.UtcNow.AddMinutes(-1));

            // From a past result's end screen: everyone who played it, best first; following one of them fills the Following tab.
            var profile = await OpenProfile(home);
            await host.OnMain(() => Ui.TapText(profile, "ACTIVITY"));
            await host.WaitUntil(() => PageText.Texts(profile).Contains("Opening Bell"), () => "the history");
            await host.OnMain(() => Ui.Tap(Ui.Find<ProfileResult>(profile).FindByName<Button>("tapButton")));
            var end = await host.WaitForPage<EndScreen>(p => PageText.Texts(p).Any(t => t.StartsWith("ALL (") && t != "ALL (0)"));
            await host.OnMain(() => TapBound(end, ((EndScreenViewModel)end.BindingContext).InDepthLeaderboardCommand));
            var board = await host.WaitForPage<InDepthLeaderboard>(p => Entry(p, other.Name) != null);
            var texts = string.Join(" | ", await host.Texts(board));
            Assert.Matches($@"{me.Name} \| 900 \| .*{rival.Name} \| 700 \| .*{other.Name} \| 500", texts);
            // Only the member's own row is highlighted, with thicker separators; the others keep the layout's.
            Assert.Equal((0.75 * 2.66, 0.75), (Entry(board, me.Name).FindByName<RowDefinition>("topSeperatorRow").Height.Value, Entry(board, rival.Name).FindByName<RowDefinition>("topSeperatorRow").Height.Value));
            await host.OnMain(() => Ui.Tap(Entry(board, rival.Name).FindByName<Button>("followButton")));
            await ServerUntil(async () => (await FollowingOf(me.Http)).Contains(rival.Uuid), "the follow");
            await host.OnMain(() => Ui.TapText(board, "FOLLOWING (0)"));
            await host.WaitUntil(() => PageText.Texts(board).Contains("FOLLOWING (2)") && Entry(board, other.Name) == null && Entry(board, rival.Name) != null, () => "the following leaderboard");
            await host.OnMain(() => Ui.Tap(Entry(board, rival.Name).FindByName<Button>("tapUserButton")));
            var pub = await host.WaitForPage<PublicProfile>(p => PageText.Texts(p).Contains("YOUR MATCHES WITH " + rival.Name));

            // From DifficultySelect (the end screen's "play again"): the full leaderboard, and another member's entry.
            await host.OnMain(() => Ui.Tap(Ui.Find<LBBackButton>(pub)));
            board = await host.WaitForPage<InDepthLeaderboard>();
            await host.OnMain(() => Ui.Tap(Ui.Find<LBBackButton>(board)));
            end = await host.WaitForPage<EndScreen>();
            await host.OnMain(() => TapBound(end, ((EndScreenViewModel)end.BindingContext).PlayAgainCommand));
            var select = await host.WaitForPage<DifficultySelect>(p => PageText.Texts(p).Contains("SEE FULL LEADERBOARD"));
            await host.OnMain(() => Ui.TapText(select, "SEE FULL LEADERBOARD"));
            board = await host.WaitForPage<InDepthLeaderboard>(p => Entry(p, other.Name) != null);
            await host.OnMain(() => Ui.Tap(Entry(board, other.Name).FindByName<Button>("tapUserButton")));
            await host.WaitForPage<PublicProfile>(p => PageText.Texts(p).Contains("YOUR MATCHES WITH " + other.Name));
        }
    }
}
