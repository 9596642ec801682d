using Galnovik.Api.Client;
using Galnovik.Api.Models;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services.User.Authentication;
using Galnovik.Services.User.Properties;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Galnovik.Services.User {
    public class UserService : IUserService {
        public Account Account { get; private set; }
        public Preferences Preferences { get; private set; }
        public WorkoutHistory WorkoutHistory { get; private set; }
        public LocationDB LocationDB {
            get {
                // Each read of this property parses the whole embedded resource again and returns
                // a new instance, so callers should keep the result rather than reading it
                // repeatedly.
                using(StreamReader reader = new StreamReader(new MemoryStream(Resources.LocationDB))) {
                    return JsonConvert.DeserializeObject<LocationDB>(reader.ReadToEnd());
                }
            }
        }

        public bool JustSignedUp { get; set; }
        public bool SettingsQuestionnaire { get; set; }
        public bool UserViewedHome { get; set; }

        private Subject<bool> doneLoading = new Subject<bool>();
        public IObservable<bool> DoneLoading { get { return doneLoading; } }
        public PhoneSettings PhoneSettings { get; private set; } = new PhoneSettings();

        /// <summary>
        /// Preferences, WorkoutHistory and PhoneSettings.EnableGo are only set when Account raises
        /// LoggedIn, so they stay null or default until then; wait for DoneLoading before reading
        /// them.
        /// </summary>
        public UserService(string appVersionNumber) {
            Account = new Account();
            // The handler is async void from the event's side, so LoggedIn returns before
            // LoadOptions finishes, and an exception thrown inside it is not passed back to
            // whoever raised the event.
            Account.LoggedIn += async(sender, args) => {
                // LoggedIn is static: every UserService ever built hears it, but only its own
                // account's logins are its to load.
                if (sender != Account) return;
                // The handler keeps its own instance and swaps it in once loaded, so the settings
                // loaded before stay readable while a token refresh loads them again.
                var preferences = new Preferences(Account?.CurrentUser?.Uuid);
                await preferences.LoadOptions();
                Preferences = preferences;
                // The version is assigned after LoadOptions, so the value just loaded from disk is
                // overwritten with the running app's version.
                preferences.SavedAppVersion = appVersionNumber;
                WorkoutHistory = new WorkoutHistory(Account);
                // EnableGo is a nullable bool here; both null and false give false.
                PhoneSettings.EnableGo = Account.EnableGo == true ? true : false;


                // Subject does not replay, so a subscriber added after this call misses the
                // signal; it fires again on every later login.
                doneLoading.OnNext(true);
            };

        }

    }
}
