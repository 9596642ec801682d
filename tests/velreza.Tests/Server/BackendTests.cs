/*
 * Runs the backend server in-process and drives it through the app's UserService, Account and
 * ContentService, as the app would. The collection shares one server started by the fixture.
 * SignUp gives each test a fresh account, so the tests share no user data. The services find the
 * server through an environment variable, which the fixture sets before any test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services.Content;
using Galnovik.Services.User;
using Galnovik.Services.User.Authentication;
using GalnovikApi;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace velreza.Tests.Server
{
    /// <summary>
    /// The replacement backend, started in-process on a free 127.0.0.1 port; the app's services reach
    /// it through GALNOVIK_API_URL. The services' HTTP client, token and events are static, so these
    /// tests run alone.
    /// </summary>
    public sealed class BackendFixture : IDisposable
    {
        public readonly WebApplication App;

        public BackendFixture()
        {
            // Keeps an app data folder set from outside, and otherwise uses a fresh temp folder.
            // It is set before the server starts.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VELREZA_APP_DATA")))
                Environment.SetEnvironmentVariable("VELREZA_APP_DATA", Directory.CreateTempSubdirectory("velreza-app").FullName);
            // Port 0 lets the system pick a free port. The bound address is only known from
            // App.Urls after Start, which is why GALNOVIK_API_URL is set afterwards.
            App = GalnovikServer.Start("http://127.0.0.1:0");
            Environment.SetEnvironmentVariable("GALNOVIK_API_URL", App.Urls.First() + GalnovikServer.Base);
        }

        public void Dispose() => App.StopAsync().Wait();
    }

    /// <summary>
    /// Every class in the "Backend" collection shares one BackendFixture instance, and their tests
    /// don't run in parallel with other collections.
    /// </summary>
    [CollectionDefinition("Backend", DisableParallelization = true)]
    public class BackendCollection : ICollectionFixture<BackendFixture> { }

    [Collection("Backend")]
    public class BackendTests
    {
        const string Password = "Secret#123";

        /// <summary>Signs a new user up through the app's Account and waits until UserService has loaded their history.</summary>
        static async Task<(UserService Users, string Email)> SignUp()
        {
            var users = new UserService("1.0.0");
            // Ten hex digits of a new GUID make the name and email unique on each run, so sign-up
            // doesn't collide with earlier accounts.
            var name = "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
            var email = name + "@example.com";
            await users.Account.SignUp(new SignupRequest { email = email, displayName = name, password = Password, firstName = "Test", lastName = "User" });
            // Polls up to 100 times, 50 ms apart, so about 5 s. It returns anyway if the history
            // is still null.
            for (var i = 0; i < 100 && users.WorkoutHistory == null; i++) await Task.Delay(50);
            return (users, email);
        }

        [Fact]
        public async Task SignUpLoginAndRefresh_RefuseWrongPasswordAndTakenEmail_AndNeverGrantPremium()
        {
            var (users, email) = await SignUp();
            var account = users.Account;
            Assert.Equal(email, account.CurrentUser.Email);
            Assert.False(string.IsNullOrEmpty(account.CurrentUser.Uuid));

            // The second sign-up reuses the email under another display name, so only the email
            // can be refused.
            var taken = await Assert.ThrowsAnyAsync<Exception>(() => account.SignUp(new SignupRequest { email = email, displayName = "other" + email.Substring(1, 8), password = Password }));
            // The exception may come as it is or as the inner exception, so both are tried.
            Assert.Contains("already a profile", ((taken as SignupException) ?? (SignupException)taken.InnerException).Error.error.email);

            var wrong = await Assert.ThrowsAnyAsync<Exception>(() => account.Login(email, "Wrong#1234"));
            var refused = (wrong as LoginException) ?? (LoginException)wrong.InnerException;
            Assert.NotNull(refused.Error.error.password);
            // A wrong password is reported on the password field alone.
            Assert.Null(refused.Error.error.email);

            await account.Login(email, Password);
            var saved = (await account.GetSavedUsers()).First();
            Assert.Equal(email, saved.Email);
            // The refresh uses the refresh token kept for the saved user and must restore the same
            // account.
            await account.RefreshLogin(saved.Email, saved.Refresh);
            Assert.Equal(saved.Uuid, account.CurrentUser.Uuid);

            // Membership is billing: neither the user nor a head unit is premium.
            Assert.False(account.Premium);
            // The check returns true, yet Premium stays false.
            Assert.True(await account.CheckPremium(12345));
            Assert.False(account.Premium);
        }

        [Fact]
        public async Task SavedWorkout_IsListed_AndCountsOnTheLeaderboard()
        {
            var (users, _) = await SignUp();
            var content = new ContentService(users);
            // Takes the first punch track that isn't premium, so a free account can play it.
            var song = (await content.GetContent(ContentTypes.WorkoutTypes.PunchTrack, true, false)).First(s => !s.Premium);
            var notes = await song.GetNotes(false, 1, CancellationToken.None);
            Assert.NotEmpty(notes);
            // Every note must fall inside the song: the last note's time in ms must be below the
            // length in seconds times 1000.
            Assert.True(notes.Last().TimeMS < song.LengthSeconds * 1000);

            // Reports every note as thrown and hit at 100 percent. For a new user's first save,
            // this must be a personal best.
            var saved = await users.WorkoutHistory.SaveQuickplayWorkout(song.Id, new AddQuickplayWorkoutRequest
            {
                completedAt = DateTime.UtcNow.ToString("o"), playTimeSeconds = song.LengthSeconds, punchesThrown = notes.Count, punchesHit = notes.Count,
                percent = 100, score = 4321, difficulty = 1, punchData = notes, deviceId = "0", deviceType = "Android",
            });
            Assert.True(saved.isPersonalBest);

            var listed = await users.WorkoutHistory.GetWorkouts(ContentTypes.WorkoutTypes.PunchTrack, true);
            Assert.Contains(listed, w => w.workoutId == saved.workoutId && w.contentId == song.Id && w.Score == 4321);

            // The leaderboard takes the content id as an int, so the song's Id must be a numeric
            // string.
            var board = await content.GetLeaderboard(int.Parse(song.Id), 1);
            Assert.Contains(board, e => e.uuid == users.Account.CurrentUser.Uuid && e.score == 4321);
        }
    }
}
