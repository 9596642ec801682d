using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Galnovik.Api.Client;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services.User;
using Galnovik.Services.User.Authentication;
using Prism.Ioc;
using velreza.Controls;
using velreza.Infrastructure;
using velreza.Tests.App;
using velreza.ViewModels;
using velreza.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static Galnovik.Services.Content.ContentTypes;

namespace velreza.Tests.Jobs
{
    /// <summary>Account and onboarding (J1–J10): saved profiles, log in, reset password, sign up, the questionnaire, the legacy-device notice, no internet, log out.</summary>
    [Collection("App")]
    public class AccountTests : IAsyncLifetime
    {
        const string Password = "Punch-Hard-42";
        readonly AppHost host;
        /// <summary>The e-mails this test made, whose profiles (saved on the phone at each login) are dropped afterwards so the next test's UserSelect is as before.</summary>
        readonly List<string> made = new List<string>();

        public AccountTests(AppHost host)
        {
            this.host = host;
        }

        public Task InitializeAsync() => Task.CompletedTask;

        public async Task DisposeAsync()
        {
            foreach (var email in made)
                await new Account().RemoveSavedUser(email);
        }

        /// <summary>A member of the server (signed up there, not on this phone); gives the e-mail.</summary>
        async Task<string> Member() => (await SignedUp()).Email;

        /// <summary>Signs a member up on the server; gives its account as the phone saves it after a login.</summary>
        async Task<UserAccount> SignedUp()
        {
            var name = "acct" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var email = name + "@example.com";
            made.Add(email);
            using var http = new HttpClient();
            var response = await http.PostAsJsonAsync(Environment.GetEnvironmentVariable("GALNOVIK_API_URL") + "/auth/signup",
                new { email, displayName = name, password = Password, firstName = "Ada", lastName = "Box", acceptsMarketing = false });
            response.EnsureSuccessStatusCode();
            var refresh = (string)(await response.Content.ReadFromJsonAsync<JsonObject>())["refresh"];
            return new UserAccount { Email = email, DisplayName = name, Refresh = refresh };
        }

        /// <summary>A member who logged in on this phone before: saved first among its profiles.</summary>
        async Task<UserAccount> Saved()
        {
            var user = await SignedUp();
            await new Account().SaveUser(user);
            return user;
        }

        /// <summary>Opens the app and goes UserSelect → Add Profile → <paramref name="path"/> ("LOG IN" / "SIGN UP").</summary>
        async Task<TPage> Open<TPage>(string path) where TPage : Page
        {
            await host.Launch();
            var users = await host.WaitForPage<UserSelect>(p => ((UserSelectViewModel)p.BindingContext).Users.Count > 0);
            // With more than five saved profiles the "Add Profile" bubble is on a later page.
            await ShowBubble(users, "Add Profile");
            await host.OnMain(() => Ui.TapText(users, "Add Profile"));
            await host.WaitUntil(() => PageText.Texts(users).Contains(path));
            await host.OnMain(() => Ui.TapText(users, path));
            return await host.WaitForPage<TPage>();
        }

        /// <summary>Pages on UserSelect (forward, or back with <paramref name="arrow"/> "&lt;") until the bubble <paramref name="name"/> shows.</summary>
        Task ShowBubble(UserSelect page, string name, string arrow = ">") => host.WaitUntil(() =>
        {
            if (PageText.Texts(page).Contains(name))
                return true;
            Ui.TapText(page, arrow);
            return false;
        }, () => $"the bubble \"{name}\"");

        /// <summary>Taps a page's OK and waits for LoginError to close onto <typeparamref name="TPage"/>.</summary>
        async Task<TPage> ErrorThenBack<TPage>(string title) where TPage : Page
        {
            var error = await host.WaitForPage<LoginError>(p => PageText.Texts(p).Contains(title));
            await host.OnMain(() => Ui.TapText(error, "OK"));
            return await host.WaitForPage<TPage>();
        }

        /// <summary>Taps the button showing <paramref name="text"/> once its command may run (a button follows its command a moment after the page opens or the user types).</summary>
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

        /// <summary>Waits for the alert saying <paramref name="message"/> and taps its OK.</summary>
        async Task AnswerAlert(string message)
        {
            await host.WaitUntil(() => Dialogs.Pending.Any(d => d.Message == message), () => $"the alert \"{message}\"");
            await host.OnMain(() => Dialogs.Pending.First(d => d.Message == message).Answer("OK"));
        }

        /// <summary>Types the sign-up form's five fields and taps Sign Up.</summary>
        async Task SignUp(SignUp page, string name, string email, string password)
        {
            made.Add(email);
            await host.OnMain(() =>
            {
                Ui.Type(page, "First Name", "Ada");
                Ui.Type(page, "Last Name", "Box");
                Ui.Type(page, "Username", name);
                Ui.Type(page, "Email", email);
                Ui.Type(page, "Password", password);
            });
            await TapWhenEnabled(page, "Sign Up");
        }

        /// <summary>Waits until a questionnaire step has loaded the user's profile (what it shows, and would write over answers given before).</summary>
        Task Loaded(Page step) => host.WaitUntil(() => step.BindingContext is not EditProfileViewModel vm || vm.DisplayName != null, () => $"{step.GetType().Name} loaded");

        /// <summary>Picks the answers <paramref name="options"/> on a questionnaire step, taps Continue and waits for <typeparamref name="TNext"/>.</summary>
        async Task<TNext> Answer<TNext>(Page step, params string[] options) where TNext : Page
        {
            await Loaded(step);
            foreach (var option in options)
                await TapWhenEnabled(step, option);
            await TapWhenEnabled(step, "Continue");
            return await host.WaitForPage<TNext>();
        }

        /// <summary>J1: a profile saved on the phone signs in with a tap on its bubble (refresh login) and opens Home.</summary>
        [Fact]
        public async Task SavedProfileSignsInWithATap()
        {
            var user = await Saved();
            await host.Launch();
            var users = await host.WaitForPage<UserSelect>(p => PageText.Texts(p).Contains(user.DisplayName));
            await host.OnMain(() => Ui.TapText(users, user.DisplayName));
            await host.WaitForPage<Home>();
        }

        /// <summary>J1's error: a saved profile whose sign-in the server no longer takes reaches LoginError and is dropped from the phone.</summary>
        [Fact]
        public async Task SavedProfileNoLongerTakenIsReportedAndDropped()
        {
            var user = await SignedUp();
            user.Refresh = "no-longer-valid";
            await new Account().SaveUser(user);
            await host.Launch();
            var users = await host.WaitForPage<UserSelect>(p => PageText.Texts(p).Contains(user.DisplayName));
            await host.OnMain(() => Ui.TapText(users, user.DisplayName));
            users = await ErrorThenBack<UserSelect>("Could Not Log In");
            await host.WaitUntil(() => !PageText.Texts(users).Contains(user.DisplayName), () => "the profile dropped");
        }

        /// <summary>J2: six bubbles a page, paged with the arrows; Manage Profiles removes one from the phone; the world picker changes the device world.</summary>
        [Fact]
        public async Task ManageProfilesRemovesPagesAndChangesWorld()
        {
            var mine = new List<UserAccount>();
            for (int i = 0; i < 6; i++)
                mine.Add(await Saved());
            await host.Launch();
            var page = await host.WaitForPage<UserSelect>(p => mine.All(u => PageText.Texts(p).Contains(u.DisplayName)));
            Assert.DoesNotContain("Add Profile", await host.Texts(page));

            await host.OnMain(() => Ui.TapText(page, ">"));
            await host.WaitUntil(() => !PageText.Texts(page).Contains(mine[0].DisplayName), () => "the second page");
            await ShowBubble(page, "Add Profile");
            await ShowBubble(page, mine[0].DisplayName, "<");

            await host.OnMain(() => Ui.TapText(page, "Manage Profiles"));
            await host.WaitUntil(() => PageText.Texts(page).Contains("Done"));
            foreach (var user in mine)
            {
                await ShowBubble(page, user.DisplayName);
                await host.OnMain(() => Ui.Tap(Ui.Find<UserSelectButton>(page, b => b.User?.DisplayName == user.DisplayName).FindByName<ImageButton>("xButton")));
                await host.WaitUntil(() => !PageText.Texts(page).Contains(user.DisplayName), () => "the profile removed");
            }
            await host.OnMain(() => Ui.TapText(page, "Done"));
            var saved = await new Account().GetSavedUsers();
            Assert.DoesNotContain(saved, u => mine.Any(m => m.Email == u.Email));

            var world = await host.OnMain(() => Ui.Find<Picker>(page));
            await host.OnMain(() => world.SelectedItem = "Go");
            Assert.Equal(DeviceType.GO, ApiClientBase.DeviceType);
            await host.OnMain(() => world.SelectedItem = "Galnovik");
            Assert.Equal(DeviceType.Minibox, ApiClientBase.DeviceType);
        }

        /// <summary>J3: a member types e-mail and password on Login and lands on Home.</summary>
        [Fact]
        public async Task LogInWithEmailAndPasswordOpensHome()
        {
            var email = await Member();
            var login = await Open<Login>("LOG IN");
            await host.OnMain(() =>
            {
                Ui.Type(login, "Email", email);
                Ui.Type(login, "Password", Password);
            });
            await TapWhenEnabled(login, "Log In");
            await host.WaitForPage<Home>();
        }

        /// <summary>J3's errors: a wrong password and an unknown e-mail are reported; the button is off while the e-mail is not valid.</summary>
        [Fact]
        public async Task LogInReportsWrongPasswordUnknownProfileAndWaitsForValidEmail()
        {
            var email = await Member();
            var login = await Open<Login>("LOG IN");
            await host.OnMain(() =>
            {
                Ui.Type(login, "Email", email);
                Ui.Type(login, "Password", "Wrong-Pass-1");
            });
            await TapWhenEnabled(login, "Log In");
            login = await ErrorThenBack<Login>("Invalid Password");

            await host.OnMain(() => Ui.Type(login, "Email", "nobody" + email));
            await TapWhenEnabled(login, "Log In");
            login = await ErrorThenBack<Login>("Profile Not Found");

            await host.OnMain(() => Ui.Type(login, "Email", "boxer.example.com"));
            await host.WaitUntil(() => !Ui.Find<Button>(Ui.Find<LBButton>(login, b => b.Text == "Log In")).IsEnabled, () => "\"Log In\" disabled");
        }

        /// <summary>J4: "Forgot Password?" carries the typed e-mail to ResetPassword; sending turns the button to "Sent!".</summary>
        [Fact]
        public async Task ResetPasswordIsPrefilledAndSends()
        {
            var email = await Member();
            var login = await Open<Login>("LOG IN");
            await host.OnMain(() =>
            {
                Ui.Type(login, "Email", email);
                Ui.TapText(login, "Forgot Password?");
            });
            var reset = await host.WaitForPage<ResetPassword>();
            Assert.Equal(email, await host.OnMain(() => Ui.Find<Entry>(reset, e => e.Placeholder == "Email").Text));
            await TapWhenEnabled(reset, "Send Email");
            await host.WaitUntil(() => PageText.Texts(reset).Contains("Sent!"), () => "\"Sent!\"");
        }

        /// <summary>J5: a new user fills in the five fields and is taken to the questionnaire's first step.</summary>
        [Fact]
        public async Task SignUpOpensQuestionnaireLocation()
        {
            var name = "new" + Guid.NewGuid().ToString("N").Substring(0, 8);
            await SignUp(await Open<SignUp>("SIGN UP"), name, name + "@example.com", Password);
            await host.WaitForPage<Questionnaire_Location>();
        }

        /// <summary>J5's errors, each with the app's own message: a too-simple password, a taken user name, a taken e-mail, an invalid e-mail.</summary>
        [Fact]
        public async Task SignUpReportsSimplePasswordTakenNameTakenEmailAndInvalidEmail()
        {
            var member = await Member();
            var taken = member.Split('@')[0];
            var name = "new" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var page = await Open<SignUp>("SIGN UP");

            await SignUp(page, name, name + "@example.com", "simple");
            page = await ErrorThenBack<SignUp>("Password Too Simple");
            await SignUp(page, taken, name + "@example.com", Password);
            page = await ErrorThenBack<SignUp>("Username Unavailable");
            await SignUp(page, name, member, Password);
            page = await ErrorThenBack<SignUp>("Email Already In Use");
            await SignUp(page, name, name + "@example", Password);
            await host.WaitForPage<LoginError>(p => PageText.Texts(p).Contains("Invalid Email"));
        }

        /// <summary>J6: a new user answers the onboarding questionnaire, from sign-up to Home; every answer is stored on the server and read back.</summary>
        [Fact]
        public async Task OnboardingQuestionnaireStoresEveryAnswer()
        {
            var name = "new" + Guid.NewGuid().ToString("N").Substring(0, 8);
            await SignUp(await Open<SignUp>("SIGN UP"), name, name + "@example.com", Password);

            var location = await host.WaitForPage<Questionnaire_Location>();
            var city = location.FindByName<Controls.AutoSuggestBox>("citySuggester");
            await Loaded(location);
            await host.OnMain(() => Ui.Find<Picker>(location).SelectedItem = "Texas");
            await host.WaitUntil(() => city.FullSource?.Contains("Austin") == true, () => "the cities of Texas");
            await host.OnMain(() => city.Text = "Austin");
            var picture = await Answer<Questionnaire_ProfileImage>(location);

            var photo = Path.Combine(Path.GetTempPath(), name + ".png");
            File.WriteAllBytes(photo, GalnovikApi.Media.BlankPng);
            Environment.SetEnvironmentVariable("VELREZA_PICK_PHOTO", photo);
            try
            {
                await TapWhenEnabled(picture, "Select new photo");
                await host.WaitUntil(() => ((Questionnaire_ProfileImageViewModel)picture.BindingContext).ChangesMade, () => "the cropped photo");
            }
            finally
            {
                Environment.SetEnvironmentVariable("VELREZA_PICK_PHOTO", null);
            }
            var home = await Answer<Home>(picture);

            await host.WaitUntil(() => PageText.Texts(home).Contains("Welcome to Galnovik!"), () => "the welcome popup");
            await TapWhenEnabled(home, "Let's Get Started");
            var dob = await host.WaitForPage<Questionnaire_DOB>();
            await Loaded(dob);
            await host.OnMain(() => Ui.Find<DatePicker>(dob).Date = new DateTime(1990, 5, 17));
            var gender = await Answer<Questionnaire_Gender>(dob);
            var weight = await Answer<Questionnaire_Weight>(gender, "Female");
            await Loaded(weight);
            await host.OnMain(() =>
            {
                weight.FindByName<Picker>("heightFeetInput").SelectedItem = "5 ft";
                weight.FindByName<Picker>("heightInchesInput").SelectedItem = "8 in";
            });
            await host.OnMain(() => Ui.Find<Entry>(weight).Text = "150");
            var genre = await Answer<Questionnaire_Genre>(weight);
            var experience = await Answer<Questionnaire_Experience>(genre, "Hip Hop", "Latin");
            var plan = await Answer<Questionnaire_UsePlan>(experience, "I’ve boxed a few times, but I’m still a beginner.");
            var goals = await Answer<Questionnaire_Goals>(plan, "2-3x per week");
            var status = await Answer<Questionnaire_Status>(goals, "Get Stronger", "Have Fun");
            var personalize = await Answer<Questionnaire_Personalize>(status, "I have my Galnovik and am ready to get started");
            await TapWhenEnabled(personalize, "Let's Go!");
            await host.WaitForPage<Home>();

            var users = await host.OnMain(() => ContainerLocator.Container.Resolve<IUserService>());
            var answers = await users.WorkoutHistory.GetQuestionnaire(true);
            Assert.Equal("Austin, Texas", answers.location);
            Assert.True(answers.hasProfileImage);
            Assert.Equal(new DateTime(1990, 5, 17), DateTime.Parse(answers.dob).Date);
            Assert.Equal('F', answers.gender);
            Assert.Equal(68, answers.weightKg.Value, 0);
            Assert.Equal(173, answers.heightCm.Value, 0);
            Assert.Equal(new[] { "Hip Hop", "Latin" }, answers.music.Split(',').Select(m => m.Trim()).OrderBy(m => m));
            Assert.Equal(1, answers.boxingExperience);
            Assert.Equal(1, answers.usePlan);
            Assert.Equal(new[] { "Get Stronger", "Have Fun" }, answers.goals.Split(',').Select(m => m.Trim()).OrderBy(m => m));
            Assert.Equal(0, answers.lbStatus);
        }

        /// <summary>J7: a new user puts the questionnaire off from the welcome popup ("Are you sure?" → leave); Home offers the first recommended punch track instead, and that can be put off too.</summary>
        [Fact]
        public async Task DecliningTheQuestionnaireOffersTheFirstRecommendedTrack()
        {
            var name = "new" + Guid.NewGuid().ToString("N").Substring(0, 8);
            await SignUp(await Open<SignUp>("SIGN UP"), name, name + "@example.com", Password);
            var location = await host.WaitForPage<Questionnaire_Location>();
            await Loaded(location);
            await host.OnMain(() => Ui.Find<Picker>(location).SelectedItem = "Ohio");
            var picture = await Answer<Questionnaire_ProfileImage>(location);
            await host.OnMain(() => Ui.Tap(Ui.Find<Button>(picture, b => b.Command == ((TopBarViewModelBase)picture.BindingContext).SkipCommand)));
            var home = await host.WaitForPage<Home>();
            var vm = (HomeViewModel)home.BindingContext;

            await host.WaitUntil(() => PageText.Texts(home).Contains("Welcome to Galnovik!"), () => "the welcome popup");
            await TapWhenEnabled(home, "Complete Later");
            await host.WaitUntil(() => PageText.Texts(home).Contains("Are you sure?"));
            await host.WaitUntil(() => vm.ContentBuckets?.Any(b => b.Name == "Recommended for You") == true, () => "the recommendations");
            await TapWhenEnabled(home, "Yes, leave questionnaire");
            await host.WaitUntil(() => PageText.Texts(home).Contains("Kick it off with your first punch track!"), () => "the first punch track offered");
            var first = vm.ContentBuckets.First(b => b.Name == "Recommended for You").Contents.First(c => c.WorkoutType == WorkoutTypes.Gameplay);
            Assert.Equal(first.Name, vm.SuggestContent.Name);

            await TapWhenEnabled(home, "Complete Later");
            await host.WaitUntil(() => !vm.ShowWelcomePopup, () => "the popup closed");
        }

        /// <summary>J8: on an Android below 10 the legacy-device notice follows the login; ticked "don't show again" and OK, it opens Home and is not shown at the next login.
        /// The app reopened between two members' logins, each keeps their own setting: the other, who never ticked it, sees it; the first still doesn't.</summary>
        [Fact]
        public async Task LegacyDeviceNoticeShowsOnceThenHome()
        {
            var user = await Saved();
            var other = await Saved();
            Environment.SetEnvironmentVariable("VELREZA_ANDROID_SDK", "28");
            try
            {
                async Task<Page> TapProfile(UserAccount user)
                {
                    await host.Launch();
                    var users = await host.WaitForPage<UserSelect>(p => PageText.Texts(p).Contains(user.DisplayName));
                    await host.OnMain(() => Ui.TapText(users, user.DisplayName));
                    await host.WaitUntil(() => PageText.Showing(Application.Current) is LegacyDeviceDetected or Home, () => "the page after the login");
                    return await host.CurrentPage();
                }

                var notice = Assert.IsType<LegacyDeviceDetected>(await TapProfile(user));
                await host.OnMain(() =>
                {
                    Ui.Find<CheckBox>(notice).IsChecked = true;
                    Ui.TapText(notice, "OK");
                });
                await host.WaitForPage<Home>();

                Assert.IsType<Home>(await TapProfile(user));

                // The other member's settings, saved meanwhile on another phone, are newer than this phone's: after they log in here the
                // first member's are still their own.
                using var elsewhere = new HttpClient();
                var api = Environment.GetEnvironmentVariable("GALNOVIK_API_URL");
                var token = (await (await elsewhere.PostAsJsonAsync(api + "/auth/refresh", new { email = other.Email, refreshToken = other.Refresh })).Content.ReadFromJsonAsync<JsonObject>())["accessToken"];
                elsewhere.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", (string)token);
                (await elsewhere.PutAsJsonAsync(api + "/profiles/preferences", new { SavedTime = DateTime.UtcNow.ToString("o"), ShownPrompts = new string[0] })).EnsureSuccessStatusCode();
                notice = Assert.IsType<LegacyDeviceDetected>(await TapProfile(other));
                await host.OnMain(() => Ui.TapText(notice, "OK"));
                await host.WaitForPage<Home>();
                Assert.IsType<Home>(await TapProfile(user));
            }
            finally
            {
                Environment.SetEnvironmentVariable("VELREZA_ANDROID_SDK", null);
            }
        }

        /// <summary>J9: opened with no internet, the app asks to connect; Test Connection says so while offline, and once online goes back to UserSelect.</summary>
        [Fact]
        public async Task NoInternetAtStartOpensChooseNetworkUntilConnected()
        {
            Environment.SetEnvironmentVariable("VELREZA_NETWORK", "none");
            try
            {
                await host.Launch();
                var choose = await host.WaitForPage<ChooseNetwork>();
                await TapWhenEnabled(choose, "Test Connection");
                await AnswerAlert("We still don't detect WiFi.");

                Environment.SetEnvironmentVariable("VELREZA_NETWORK", "internet");
                await TapWhenEnabled(choose, "Test Connection");
                await AnswerAlert("Connection found!");
                await host.WaitForPage<UserSelect>(p => PageText.Texts(p).Contains("Add Profile") || PageText.Texts(p).Contains(">"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("VELREZA_NETWORK", null);
            }
        }

        /// <summary>J10: from Home, the settings cog opens Preferences; Log Out goes back to UserSelect.</summary>
        [Fact]
        public async Task LogOutFromPreferencesOpensUserSelect()
        {
            var user = await Saved();
            await host.Launch();
            var users = await host.WaitForPage<UserSelect>(p => PageText.Texts(p).Contains(user.DisplayName));
            await host.OnMain(() => Ui.TapText(users, user.DisplayName));
            var home = await host.WaitForPage<Home>();
            var vm = (HomeViewModel)home.BindingContext;
            // The welcome popup holds navigation until it is put off.
            await host.WaitUntil(() => PageText.Texts(home).Contains("Complete Later"), () => "the welcome popup");
            await host.OnMain(() => Ui.TapText(home, "Complete Later"));
            await host.WaitUntil(() => PageText.Texts(home).Contains("Yes, leave questionnaire"));
            await host.OnMain(() => Ui.TapText(home, "Yes, leave questionnaire"));
            await host.WaitUntil(() => !vm.ShowWelcomePopup);

            await host.OnMain(() => Ui.Tap(Ui.Find<Button>(home, b => b.Command == vm.SettingsCommand)));
            var preferences = await host.WaitForPage<Views.Preferences>();
            await host.OnMain(() => Ui.TapText(preferences, "Log Out"));
            await host.WaitForPage<UserSelect>(p => PageText.Texts(p).Contains(user.DisplayName));
        }
    }
}
