using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Galnovik;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services.Content;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.User;
using Prism.Ioc;
using Prism.Navigation;
using velreza.Controls;
using velreza.Infrastructure;
using velreza.Tests.App;
using velreza.ViewModels;
using velreza.Views;
using Xamarin.Forms;
using Xunit;

namespace velreza.Tests.Jobs
{
    /// <summary>
    /// The rules the jobs rest on — the navigation wrapper, the playlist, filters and sorting, past results.
    /// In the App collection: the app's state (playlist, filters, sort choice, playback state) is static.
    /// </summary>
    [Collection("App")]
    public class RulesTests
    {
        const string Password = "Punch-2024x";
        readonly AppHost host;

        public RulesTests(AppHost host)
        {
            this.host = host;
        }

        static T Resolve<T>() => ContainerLocator.Container.Resolve<T>();

        /// <summary>A member signed up on the server opens the app, picks the world and logs in through UserSelect and Login; the app opens on Home.</summary>
        async Task<Home> LogIn(string world = "Galnovik")
        {
            var email = "rules" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            using (var http = new HttpClient())
                (await http.PostAsJsonAsync(Environment.GetEnvironmentVariable("GALNOVIK_API_URL") + "/auth/signup",
                    new { email, password = Password, displayName = email.Split('@')[0] })).EnsureSuccessStatusCode();
            await host.Launch();
            var users = await host.WaitForPage<UserSelect>();
            await host.WaitUntil(() => Ui.PageTo(users, "Add Profile"), () => "Add Profile");
            await host.OnMain(() => Ui.Find<Picker>(users).SelectedItem = world);
            await host.OnMain(() => Ui.TapText(users, "Add Profile"));
            await host.WaitUntil(() => Ui.WithText(users, "LOG IN") != null);
            await host.OnMain(() => Ui.TapText(users, "LOG IN"));
            var login = await host.WaitForPage<Login>();
            await host.OnMain(() =>
            {
                Ui.Type(login, "Email", email);
                Ui.Type(login, "Password", Password);
            });
            await host.WaitUntil(() => ((System.Windows.Input.ICommand)((LoginViewModel)login.BindingContext).SignInCommand).CanExecute(null), () => "Log In enabled");
            await host.OnMain(() => Ui.TapText(login, "Log In"));
            var home = await host.WaitForPage<Home>();
            // The returning member's welcome popup is put off, as the user would before anything else.
            var vm = (HomeViewModel)home.BindingContext;
            await host.WaitUntil(() => vm.ShowWelcomePopup && Ui.WithText(home, "Complete Later") != null, () => "the welcome popup");
            await host.OnMain(() => Ui.TapText(home, "Complete Later"));
            await host.WaitUntil(() => Ui.WithText(home, "Yes, leave questionnaire") != null);
            await host.OnMain(() => Ui.TapText(home, "Yes, leave questionnaire"));
            await host.WaitUntil(() => !vm.ShowWelcomePopup);
            return home;
        }

        /// <summary>Navigates through the wrapper of <paramref name="from"/>'s view model; gives the new page once it shows.</summary>
        async Task<Page> Navigate(Page from, string name, NavigationParameters parameters = null)
        {
            await host.OnMain(() => ((GalnovikViewModelBase)from.BindingContext).NavigateAsync(name, parameters));
            return await host.WaitForPage<Page>(p => p != from);
        }

        /// <summary>The shown pages, as Prism's URI: the main page, then the modal pages.</summary>
        Task<string> Path() => host.OnMain(() =>
            string.Concat(new[] { Application.Current.MainPage }.Concat(Application.Current.MainPage.Navigation.ModalStack).Select(p => "/" + p.GetType().Name)));

        [Fact]
        public async Task NavigationWrapperRewritesClearsAndGoesBack()
        {
            var home = await LogIn("Go");
            try
            {
                // DifficultySelect is skipped on the way back, but not from Preferences.
                await host.WaitUntil(() => Ui.ItemView(home, d => d is ContentBucketItem i && i.Content.Name == "Opening Bell") != null, () => "Opening Bell on Home");
                await host.OnMain(() => Ui.Tap(Ui.Find<Button>(Ui.ItemView(home, d => d is ContentBucketItem i && i.Content.Name == "Opening Bell"))));
                var select = await host.WaitForPage<DifficultySelect>();
                var preferences = await Navigate(select, "Preferences");
                await host.OnMain(() => Ui.Tap(Ui.Find<LBBackButton>(preferences)));
                await host.WaitForPage<DifficultySelect>(p => p == select);

                // On the Go world, DeviceSelect and Calibration open the GO pages, and the stack records those.
                var connect = await Navigate(select, "DeviceSelect", new NavigationParameters { { "route", "DifficultySelect" } });
                Assert.IsType<GOConnect>(connect);
                Assert.Equal("GOConnect", GalnovikViewModelBase.NavigationStack.Peek());
                var calibration = await Navigate(connect, "Calibration", new NavigationParameters { { "layout", "calibrate" }, { "route", "Preferences" } });
                Assert.IsType<Calibration_GO>(calibration);

                // Back passes over GOConnect and DifficultySelect (screens to skip) to Home, which is not the page below: a new Home is opened.
                await host.OnMain(() => Ui.Tap(Ui.Find<LBBackButton>(calibration)));
                home = await host.WaitForPage<Home>(p => p != home);
                Assert.Equal("/UserSelect/Login/Home/DifficultySelect/GOConnect/Calibration_GO/Home", await Path());

                // Back to the page below is Prism's back, and the parameters reach it.
                var homeVm = (HomeViewModel)home.BindingContext;
                Assert.False(homeVm.HomeTooltip);
                preferences = await Navigate(home, "Preferences");
                await host.OnMain(() => ((GalnovikViewModelBase)preferences.BindingContext).GoBack(new NavigationParameters { { "showTooltips", true } }));
                await host.WaitForPage<Home>(p => p == home);
                Assert.True(homeVm.HomeTooltip);

                // Leaving a questionnaire clears the stack.
                var genre = await Navigate(home, "Questionnaire_Genre");
                Page page = await Navigate(genre, "Home");
                Assert.Equal("/Home", await Path());

                // Home, Workout… are opened on top up to a third time in the path; the next one clears it.
                foreach (var name in new[] { "Workout", "Home", "Workout", "Home", "Workout" })
                    page = await Navigate(page, name);
                Assert.Equal("/Home/Workout/Home/Workout/Home/Workout", await Path());
                page = await Navigate(page, "Home");
                Assert.Equal("/Home", await Path());

                // UserSelect clears both stacks.
                var users = await Navigate(page, "UserSelect");
                Assert.Equal("/UserSelect", await Path());
                Assert.Equal(new[] { "UserSelect" }, GalnovikViewModelBase.NavigationStack);
                await host.OnMain(() => Ui.Find<Picker>(users).SelectedItem = "Galnovik");
            }
            finally
            {
                await host.OnMain(() =>
                {
                    Resolve<IUserService>().PhoneSettings.LastWorld = DeviceType.Normal;
                    Resolve<IBluetoothService>().GOTransport.Disconnect('L');
                    Resolve<IBluetoothService>().GOTransport.Disconnect('R');
                });
            }
        }

        [Fact]
        public void PlaylistKeepsItsOrderAndTellsPremium()
        {
            Content a = new Content { Id = "a" }, b = new Content { Id = "b" }, c = new Content { Id = "c" }, premium = new Content { Id = "p", Premium = true };
            ContentSelection.Clear();
            try
            {
                // The first track added is the current one; one inserted at the front takes its place.
                ContentSelection.Add(new SongSelection { Track = a });
                ContentSelection.Add(new SongSelection { Track = b });
                Assert.Same(a, ContentSelection.CurrentSong.Track);
                ContentSelection.InsertAt(new SongSelection { Track = c }, 0);
                Assert.Equal(new[] { c, a, b }, ContentSelection.SelectedSongs.Select(s => s.Track));
                Assert.Same(c, ContentSelection.CurrentSong.Track);
                Assert.Same(c, ContentSelection.HistorySong.Track);
                Assert.True(ContentSelection.TryGetNextSong(out var next));
                Assert.Same(a, next);

                // Removing the first track makes the new first current; the playlist then runs to its end.
                ContentSelection.Remove(c);
                Assert.Same(a, ContentSelection.CurrentSong.Track);
                Assert.True(ContentSelection.TryGetNextSongAfter(a, out next));
                Assert.Same(b, next);
                ContentSelection.AdvanceToNextSong();
                Assert.Same(b, ContentSelection.CurrentSong.Track);
                Assert.False(ContentSelection.MoreInPlaylist);
                Assert.False(ContentSelection.TryGetNextSong(out _));
                ContentSelection.AdvanceToNextSong();
                Assert.Same(b, ContentSelection.CurrentSong.Track);

                // A premium track anywhere in the playlist makes the selection premium.
                Assert.False(ContentSelection.SelectedPremium);
                ContentSelection.Add(new SongSelection { Track = premium });
                Assert.True(ContentSelection.SelectedPremium);
            }
            finally
            {
                ContentSelection.Clear();
            }
        }

        [Fact]
        public void FiltersNarrowTracksAndSortingOrdersThem()
        {
            DateTime Day(int day) => new DateTime(2024, 1, day);
            Content cobra = new Content { Name = "Cobra", Premium = true, UserHasPlayed = true, Published = Day(3), UserLastPlayed = Day(1) },
                anvil = new Content { Name = "Anvil", UserHasPlayed = true, Published = Day(1), UserLastPlayed = Day(5) },
                bolt = new Content { Name = "Bolt", Published = Day(2) };
            var tracks = new List<Content> { cobra, anvil, bolt };
            var changes = 0;
            EventHandler changed = (sender, e) => changes++;
            FilterService.Clear();
            FilterService.OnFiltersChanged += changed;
            try
            {
                // Filters of one group let a track through if any matches; every group must let it through.
                FilterService.AddFilter(FilterService.NonPremiumFilter);
                Assert.Equal(new[] { anvil, bolt }, FilterService.GetContentFromFilters(tracks));
                FilterService.AddFilter(FilterService.PremiumFilter);
                Assert.Equal(tracks, FilterService.GetContentFromFilters(tracks));
                FilterService.AddFilter(FilterService.CompletedFilter);
                Assert.Equal(new[] { cobra, anvil }, FilterService.GetContentFromFilters(tracks));
                FilterService.RemoveFilter(FilterService.PremiumFilter);
                Assert.Equal(new[] { anvil }, FilterService.GetContentFromFilters(tracks));
                // A filter already active is not added again.
                FilterService.AddFilter(FilterService.CompletedFilter);
                Assert.Equal(4, changes);

                // Sort orders by the saved choice; a choice that doesn't parse leaves the one before.
                SortingService.TryParseSortingMethod("Alphabetical");
                Assert.Equal(new[] { anvil, bolt, cobra }, SortingService.ApplySort(tracks));
                SortingService.TryParseSortingMethod("DatePlayed");
                Assert.Equal(new[] { anvil, cobra, bolt }, SortingService.ApplySort(tracks));
                SortingService.TryParseSortingMethod("Newest");
                SortingService.TryParseSortingMethod("Loudest");
                Assert.Equal(new[] { cobra, bolt, anvil }, SortingService.ApplySort(tracks));
            }
            finally
            {
                FilterService.OnFiltersChanged -= changed;
                FilterService.Clear();
                SortingService.SortingMethod = SortingService.NewestFilter;
            }
        }

        /// <summary>A new member signs up on the phone: UserSelect → Add Profile → SIGN UP; the app goes on to Questionnaire_Location.</summary>
        async Task<Page> SignUp()
        {
            await host.Launch();
            var users = await host.WaitForPage<UserSelect>();
            await host.WaitUntil(() => Ui.PageTo(users, "Add Profile"), () => "Add Profile");
            await host.OnMain(() => Ui.TapText(users, "Add Profile"));
            await host.WaitUntil(() => Ui.WithText(users, "SIGN UP") != null);
            await host.OnMain(() => Ui.TapText(users, "SIGN UP"));
            var signUp = await host.WaitForPage<SignUp>();
            var name = "rules" + Guid.NewGuid().ToString("N").Substring(0, 8);
            await host.OnMain(() =>
            {
                Ui.Type(signUp, "First Name", "Pat");
                Ui.Type(signUp, "Last Name", "Boxer");
                Ui.Type(signUp, "Username", name);
                Ui.Type(signUp, "Email", name + "@example.com");
                Ui.Type(signUp, "Password", Password);
            });
            await host.WaitUntil(() => ((System.Windows.Input.ICommand)((SignUpViewModel)signUp.BindingContext).SignInCommand).CanExecute(null), () => "Sign Up enabled");
            await host.OnMain(() => Ui.TapText(signUp, "Sign Up"));
            return await host.WaitForPage<Questionnaire_Location>();
        }

        [Fact]
        public async Task SavedWorkoutsBecomeResultsThatOpenTheirEndScreen()
        {
            var location = await SignUp();
            var user = Resolve<IUserService>();
            var saved = await host.OnMain(() => user.WorkoutHistory.SaveQuickplayWorkout("101", new AddQuickplayWorkoutRequest
            {
                completedAt = DateTime.UtcNow.AddMinutes(-10).ToString("o"), playTimeSeconds = 90, punchesThrown = 150, punchesHit = 120, percent = 80,
                score = 1500, maxCombo = 25, forceRating = 60, velocity = 4, difficulty = 1, deviceId = "0", deviceType = DeviceType.HS3200.ToString(),
            }));
            await host.OnMain(() => user.WorkoutHistory.SaveFreestyleWorkout(new AddFreestyleWorkoutRequest
            {
                completedAt = DateTime.UtcNow.AddMinutes(-5).ToString("o"), playTimeSeconds = 120, punchesThrown = 90, maxCombo = 14, forceRating = 40,
                deviceId = "0", deviceType = DeviceType.HS3200.ToString(),
            }));
            var workouts = await host.OnMain(() => user.WorkoutHistory.GetAllWorkouts(true));

            // A song result counts the hits and keeps its score; a freestyle result counts the punches thrown and has none.
            var song = new ResultEntry(workouts.quickplayResults.Single());
            var freestyle = new ResultEntry(workouts.freestyleResults.Single());
            Assert.Equal(("Opening Bell", 120, 1500, 100f), (song.TrackName, song.Punches, song.ScoreNum, song.PPM));
            Assert.Equal(4 * 2.237f, song.Velocity, 3);
            Assert.Equal((90, (string)null, 45f), (freestyle.Punches, freestyle.Score, freestyle.PPM));

            // Newest played first, and the personal-best filter keeps the song.
            FilterService.Clear();
            SortingService.TryParseSortingMethod("DatePlayed");
            try
            {
                Assert.Equal(new[] { freestyle, song }, SortingService.ApplySort(new[] { song, freestyle }));
                FilterService.AddFilter(FilterService.PersonalBestFilter);
                Assert.Equal(new[] { song }, FilterService.GetWorkoutsFromFilters(new List<ResultEntry> { song, freestyle }));
            }
            finally
            {
                FilterService.Clear();
                SortingService.SortingMethod = SortingService.NewestFilter;
            }

            // A freestyle result opens the freestyle end screen with its numbers.
            var list = new ObservableCollection<ResultEntry> { song, freestyle };
            await host.OnMain(() => ResultEntry.SelectResult(freestyle, list, user, (GalnovikViewModelBase)location.BindingContext, "All"));
            var end = await host.WaitForPage<EndScreen_Freestyle>();
            Assert.Equal((90, 14, 120), (PlaybackService.currentResult.PunchCount, PlaybackService.currentResult.BestStreak, PlaybackService.currentResult.PlaytimeSeconds));

            // The new member takes Home's offer of a first punch track: the tutorial.
            var home = (Home)await Navigate(end, "Home");
            var homeVm = (HomeViewModel)home.BindingContext;
            await host.WaitUntil(() => homeVm.ShowWelcomePopup && Ui.WithText(home, "Complete Later") != null, () => "the welcome popup");
            await host.OnMain(() => Ui.TapText(home, "Complete Later"));
            await host.WaitUntil(() => Ui.WithText(home, "Yes, leave questionnaire") != null);
            await host.OnMain(() => Ui.TapText(home, "Yes, leave questionnaire"));
            await host.WaitUntil(() => Ui.WithText(home, "Start Punching") != null, () => "the first punch track");
            await host.OnMain(() => Ui.TapText(home, "Start Punching"));
            var select = await host.WaitForPage<DifficultySelect>();

            // There, a song result opens the tutorial's end screen (EndScreen is EndScreenFirst) with its numbers and song, with no match.
            await host.OnMain(() => ResultEntry.SelectResult(song, list, user, (GalnovikViewModelBase)select.BindingContext, "All"));
            await host.WaitForPage<EndScreenFirst>();
            var result = PlaybackService.currentResult;
            Assert.Equal((120, 25, 1500, saved.workoutId, 1, 90), (result.PunchCount, result.BestStreak, result.Score, result.ResultId, result.Difficulty, result.PlaytimeSeconds));
            Assert.Equal("101", ContentSelection.HistorySong.Track.Id);
            Assert.Null(PlaybackService.currentMatch);
        }
    }
}
