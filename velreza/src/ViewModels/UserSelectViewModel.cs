/*
 * Drives the profile picker shown before sign-in. It loads saved accounts from the user service in
 * pages of six, with an Add Profile tile always appended. It toggles a manage mode for removing
 * profiles and logs a chosen account in through the static LoginUser. Changes to the page and
 * manage-mode properties flow through reactive pipelines that recolour the arrows and reload the
 * visible slice of users. Static flags for the deep-link block and an in-progress login are shared
 * with every instance and with callers of LoginUser.
 */
using velreza.Analytics;
using velreza.DeepLinking;
using velreza.Infrastructure;
using velreza.Utils;
using Galnovik;
using Galnovik.Api.Client;
using Galnovik.Api.Models.Workouts;
using Galnovik.Services;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.User;
using Galnovik.Services.User.Authentication;
using Galnovik.XamarinForms.Themes;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace velreza.ViewModels
{
    public partial class UserSelectViewModel : GalnovikViewModelBase
    {
        private readonly IUserService userService;
        private readonly IPermissionService permissionService;
        private readonly IDeviceVersion deviceVersion;
        private readonly IPlatformDeepLinker deepLinkService;

        /// <summary>
        /// Set while this page is shown; the deep-link timer reads it to decide whether a
        /// property-change notification can be raised.
        /// </summary>
        private bool onPage = true;
        /// <summary>
        /// Static, so the block state outlives the view model; it is cleared only by
        /// OnDeepLinkReady.
        /// </summary>
        private static bool deepLinkBlocker = true;
        /// <summary>
        /// Static flag raised for the length of a LoginUser call so that manage mode cannot be
        /// toggled mid-login.
        /// </summary>
        private static bool LoggingIn = false;

        private IList<UserAccount> users = new UserAccount[] { };
        /// <summary>
        /// worldOptions and worldTypes are parallel lists: the label at index i stands for the
        /// device type at index i, and both ChosenWorld and the constructor convert through
        /// IndexOf.
        /// </summary>
        private readonly List<string> worldOptions = new List<string>() { "Galnovik", "Go", "VR" };
        private readonly List<DeviceType> worldTypes = new List<DeviceType>() { DeviceType.Minibox, DeviceType.GO, DeviceType.HeadUnitNXEN };
        private string chosenWorld;
        private bool showBubbles = true;
        private bool loginPath = false;

        private bool managingProfiles = false;
        private readonly ObservableAsPropertyHelper<string> manageProfilesText;

        private int profilePageCount = 1;
        /// <summary>
        /// -1 marks that no page has been loaded yet; GetUsers turns it into 0 on first load.
        /// </summary>
        private int currentProfilePage = -1;
        private bool showManageProfiles = true;

        private readonly ObservableAsPropertyHelper<bool> showPageArrows;
        private readonly ObservableAsPropertyHelper<Color> leftArrowColor;
        private readonly ObservableAsPropertyHelper<Color> rightArrowColor;

        public UserSelectViewModel(
            INavigationService navigationService,
            IUserService userService,
            IPermissionService permissionService,
            IDeviceVersion deviceVersion,
            IPlatformDeepLinker deepLinkService,
            IBluetoothService headUnitService) : base(navigationService)
        {
            this.userService = userService;
            this.permissionService = permissionService;
            this.deviceVersion = deviceVersion;
            this.deepLinkService = deepLinkService;
            // Maps the saved device type to its label through the shared index, e.g. DeviceType.GO
            // is at index 1, so the label is "Go".
            chosenWorld = worldOptions[worldTypes.IndexOf(userService.PhoneSettings.LastWorld)];

            void ManageProfile()
            {
                // A login in progress locks the current mode.
                if(LoggingIn)
                {
                    return;
                }
                ManagingProfiles = !ManagingProfiles;
            }

            async Task LoginSavedUser(UserAccount user)
            {
                // The Home navigation is passed as the success callback, so it runs only if
                // LoginUser reaches the end of its checks; passing this lets LoginUser read manage
                // mode and switch to the login path.
                await LoginUser(permissionService, userService, headUnitService, deviceVersion, user, async () => await NavigateAsync("Home", null, false, 5000, false, false, Device.RuntimePlatform == "iOS"), this);
            }

            LoginCommand = ReactiveCommand.CreateFromTask(Login);
            SignUpCommand = ReactiveCommand.CreateFromTask(SignUp);
            PathBackCommand = ReactiveCommand.Create(PathBack);
            ManageProfilesCommand = ReactiveCommand.Create(ManageProfile);
            LoginUserCommand = ReactiveCommand.CreateFromTask<UserAccount>(LoginSavedUser);
            RemoveUserCommand = ReactiveCommand.CreateFromTask<UserAccount>(RemoveUser);
            ChangePageCommand = ReactiveCommand.Create<bool>(ChangePage);
            ChangeWorldCommand = ReactiveCommand.Create<string>(ChangeWorld);

            manageProfilesText = this.WhenAnyValue(x => x.ManagingProfiles)
                .Do(x =>
                {
                    // Entering manage mode on a last page that holds a single tile steps back one
                    // page. With 6 saved users plus Add Profile there are 7 entries and 2 pages;
                    // page 1 shows only the Add Profile tile, so the page moves to 0.
                    if (x)
                    {
                        if (Users.Count % 6 == 1 && CurrentProfilePage == ProfilePageCount - 1)
                        {
                            CurrentProfilePage = Math.Max(CurrentProfilePage - 1, 0);
                        }
                    }
                })
                .Select(x => { return x ? "Done" : "Manage Profiles"; })
                .ToProperty(this, x => x.ManageProfilesText);

            showPageArrows = this.WhenAnyValue(v => v.ProfilePageCount).Select(x => x > 1).ToProperty(this, x => x.ShowPageArrows);

            rightArrowColor = this.WhenAnyValue(v => v.CurrentProfilePage).CombineLatest(this.WhenAnyValue(x => x.ManagingProfiles),
                (currentPage, managingProfiles) =>
                {
                    // The right arrow is disabled on the last page. In manage mode it is also
                    // disabled on the second-to-last page when the shown count modulo 6 is 0 or 1.
                    if (currentPage + 1 >= ProfilePageCount || (managingProfiles && (Users.Count % 6 == 1 || Users.Count % 6 == 0) && CurrentProfilePage == ProfilePageCount - 2))
                    {
                        return DarkTheme.GetXColorByName("TextDarkDisabled");
                    }
                    else
                    {
                        return Color.White;
                    }
                })
                .Do(async _ =>
                {
                    // Each emission, triggered by a page change or a manage-mode toggle, also
                    // reloads Users for the current page; this is how moving between pages
                    // refreshes the visible tiles. Failures are only logged.
                    try
                    {
                        Users = await GetUsers();
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, e.Message);
                    }
                }).ToProperty(this, x => x.RightArrowColor);

            leftArrowColor = this.WhenAnyValue(v => v.CurrentProfilePage).Select(x =>
            {
                // The left arrow is disabled on page 0, and also while the page is still -1 before
                // the first load.
                if (x - 1 < 0)
                {
                    return DarkTheme.GetXColorByName("TextDarkDisabled");
                }
                else
                {
                    return Color.White;
                }
            }).ToProperty(this, x => x.LeftArrowColor);
        }

        public bool DeepLinkBlocker
        {
            get => deepLinkBlocker;
            set => this.RaiseAndSetIfChanged(ref deepLinkBlocker, value);
        }

        public IList<UserAccount> Users
        {
            get => users;
            set => this.RaiseAndSetIfChanged(ref users, value);
        }

        public List<string> WorldOptions
        {
            get => worldOptions;
        }

        public string ChosenWorld
        {
            get => chosenWorld;
            set
            {
                // The chosen label is written back to phone settings as its device type before the
                // change is raised, so the choice persists.
                userService.PhoneSettings.LastWorld = worldTypes[worldOptions.IndexOf(value)];
                this.RaiseAndSetIfChanged(ref chosenWorld, value);
            }
        }

        public bool ShowBubbles
        {
            get => showBubbles;
            set => this.RaiseAndSetIfChanged(ref showBubbles, value);
        }

        public bool LoginPath
        {
            get => loginPath;
            set => this.RaiseAndSetIfChanged(ref loginPath, value);
        }

        public bool ManagingProfiles
        {
            get => managingProfiles;
            set => this.RaiseAndSetIfChanged(ref managingProfiles, value);
        }

        public string ManageProfilesText => manageProfilesText.Value;

        public int ProfilePageCount
        {
            get => profilePageCount;
            set => this.RaiseAndSetIfChanged(ref profilePageCount, value);
        }

        public int CurrentProfilePage
        {
            get => currentProfilePage;
            set => this.RaiseAndSetIfChanged(ref currentProfilePage, value);
        }

        public bool ShowManageProfiles
        {
            get => showManageProfiles;
            set => this.RaiseAndSetIfChanged(ref showManageProfiles, value);
        }

        public bool ShowPageArrows => showPageArrows.Value;

        public Color LeftArrowColor => leftArrowColor.Value;

        public Color RightArrowColor => rightArrowColor.Value;

        public static Action StopAnimation { get; set; }

        public ReactiveCommand<Unit, Unit> LoginCommand { get; }
        public ReactiveCommand<Unit, Unit> SignUpCommand { get; }
        public ReactiveCommand<Unit, Unit> PathBackCommand { get; }
        public ReactiveCommand<Unit, Unit> ManageProfilesCommand { get; }
        public ReactiveCommand<UserAccount, Unit> RemoveUserCommand { get; }
        public ReactiveCommand<UserAccount, Unit> LoginUserCommand { get; }
        public ReactiveCommand<bool, Unit> ChangePageCommand { get; }
        public ReactiveCommand<string, Unit> ChangeWorldCommand { get; }

        /// <summary>
        /// On Android, navigation sets skipInternetCheck to true to bypass the connectivity check;
        /// otherwise, with no network or local-only access, the user is sent to ChooseNetwork and
        /// this method returns before base.OnNavigatedTo.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            onPage = true;
            // Subscribed here and removed in OnNavigatedFrom, so deep-link events are handled only
            // while the page is shown.
            deepLinkService.LinkReady += OnDeepLinkReady;

            if (Device.RuntimePlatform == "Android")
            {
                if (parameters == null ||
                    !parameters.ContainsKey("skipInternetCheck") ||
                    !(bool)parameters["skipInternetCheck"])
                {
                    if (Connectivity.NetworkAccess == NetworkAccess.None ||
                        Connectivity.NetworkAccess == NetworkAccess.Local)
                    {
                        await NavigateAsync("ChooseNetwork");
                        return;
                    }
                }
            }

            Users = await GetUsers();
            // With a single page the list is returned whole, so a count of 1 means only the Add
            // Profile tile exists and there is nothing to manage.
            if (Users.Count == 1)
            {
                ShowManageProfiles = false;
            }
            userService.JustSignedUp = false;
            userService.UserViewedHome = false;

            AnalyticsClient.UserSelectUsers(Users.Count);
            // Resets per-session state so the next account starts fresh.
            PlaybackService.completedContentThisSession = false;
            base.OnNavigatedTo(parameters);
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            deepLinkService.LinkReady -= OnDeepLinkReady;
            onPage = false;
            base.OnNavigatedFrom(parameters);
        }

        // Reference https://www.reactiveui.net/docs/handbook/commands/
        // for detailed info about ReactiveCommand
        async Task Login()
        {
            // After the login page is pushed, PathBack restores the profile bubbles for when the
            // user returns.
            await NavigateAsync("Login");
            PathBack();
        }

        async Task SignUp()
        {
            await NavigateAsync("SignUp");
            PathBack();
        }

        void PathBack()
        {
            // Returns the view from the login/sign-up choice to the profile bubbles and stops any
            // running animation.
            ShowBubbles = true;
            LoginPath = false;
            StopAnimation?.Invoke();
        }

        /// <summary>
        /// Outside PROD the Go option is always visible; in PROD it depends on the EnableGo phone
        /// setting.
        /// </summary>
        public bool SeesGo => !PROD || userService.PhoneSettings.EnableGo;

        private void ChangePage(bool forward)
        {
            if (forward)
            {
                // Moves forward only when a later page exists. In manage mode it also stops on the
                // second-to-last page when the shown count is a multiple of 6. The page change
                // itself triggers the Users reload in the right-arrow pipeline.
                if (CurrentProfilePage + 1 < ProfilePageCount && !(managingProfiles && Users.Count % 6 == 0 && CurrentProfilePage == ProfilePageCount - 2))
                {
                    CurrentProfilePage++;
                }
            }
            else
            {
                if (CurrentProfilePage - 1 >= 0)
                {
                    CurrentProfilePage--;
                }
            }
        }

        /// <summary>
        /// Removes the account by email, then reloads the current page so page count and tiles
        /// reflect the removal.
        /// </summary>
        async Task RemoveUser(UserAccount account)
        {
            await userService.Account.RemoveSavedUser(account.Email);
            Users = await GetUsers();

            AnalyticsClient.RemovedUserBubble(Users.Count);
        }

        /// <summary>
        /// A placeholder tile appended to every user list; LoginUser recognises it by type and
        /// switches to the login/sign-up path instead of logging in.
        /// </summary>
        public class AddProfile : UserAccount
        {
            public AddProfile() : base()
            {
                DisplayName = "Add Profile";
                Source = LBImage.Get("UserSelect.AddProfilePlus.png");
            }

            public ImageSource Source { get; private set; }
        }

        /// <summary>
        /// Static so it can log an account in without a view model; vm is optional and is read only
        /// for manage mode and the Add Profile path.
        /// </summary>
        public static async Task LoginUser(IPermissionService permissionService, IUserService userService, IBluetoothService headUnitService, IDeviceVersion deviceVersion, UserAccount savedUser, Action OnLoggedIn, UserSelectViewModel vm = null)
        {
            // In manage mode a tap on a bubble does not log in; it only stops the animation.
            if (vm != null && vm.ManagingProfiles)
            {
                StopAnimation?.Invoke();
                return;
            }
            
            if (savedUser is AddProfile)
            {
                vm.ShowBubbles = false;
                vm.LoginPath = true;
                return;
            }

            // Both early returns above happen before this flag is set; from here on the finally
            // block clears it on every path.
            LoggingIn = true;

            await permissionService.EnsureStoragePermissions();

            try
            {
                // The user's preferences are read below; they are there once the login's loading is done.
                var loaded = userService.DoneLoading.FirstAsync().ToTask();
                // The DoneLoading wait is taken before RefreshLogin starts, so a loading signal
                // raised during the refresh is not missed.
                await userService.Account.RefreshLogin(savedUser.Email, savedUser.Refresh);
                await loaded;

                // An out-of-date app shows its notice and stops here, so OnLoggedIn is never
                // invoked.
                if (await AppVersion.IsAppOutOfDate())
                {
                    await AppVersion.DisplayOutOfDate();
                    return;
                }

                // Disconnects hardware links according to the device type: Minibox drops the left
                // and right GO transports, and GO drops the head-unit transport. Other types
                // disconnect nothing.
                switch (ApiClientBase.DeviceType)
                {
                    case DeviceType.Minibox:
                        if (headUnitService.GOTransport.ConnectedLeft != null)
                        {
                            headUnitService.GOTransport.ConnectedLeft.Disconnect();
                        }
                        if (headUnitService.GOTransport.ConnectedRight != null)
                        {
                            headUnitService.GOTransport.ConnectedRight.Disconnect();
                        }

                        break;
                    case DeviceType.GO:
                        if (headUnitService.HeadUnitTransport.Connected)
                        {
                            headUnitService.HeadUnitTransport.Disconnect();
                        }
                        break;
                }

                // A legacy device is sent once to the LegacyDeviceDetected page in place of the
                // success callback, until its prompt is recorded as shown.
                if (deviceVersion.IsLegacyDevice() && !userService.Preferences.GetPromptShown("LegacyDeviceDetected"))
                {
                    await CurrentPage.NavigateAsync("LegacyDeviceDetected");
                    return;
                }

                OnLoggedIn?.Invoke();
            }
            catch (HttpRequestException e)
            {
                // Network failures get a "No Internet" error page; any other failure is logged and
                // gets a generic one. Both carry the exception message.
                await CurrentPage.NavigateAsync("LoginError", new NavigationParameters {
                    {"errorTitle", "No Internet" },
                    { "errorBody", e.Message },
                });
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                await CurrentPage.NavigateAsync("LoginError", new NavigationParameters {
                    {"errorTitle", "Could Not Log In" },
                    { "errorBody", e.Message },
                });
            }
            finally
            {
                // Runs on success, early return and error alike, so the animation always stops and
                // manage mode unlocks.
                if(StopAnimation != null)
                {
                    StopAnimation.Invoke();
                }
                LoggingIn = false;
            }
        }

        private void OnDeepLinkReady(object sender, DeepLinkInfo args)
        {
            // Events without a link lift the block at once; a real link keeps it for 5000 ms
            // through a one-shot timer.
            if (!args.Link)
            {
                DeepLinkBlocker = false;
                return;
            }

            System.Timers.Timer blockTimer = new System.Timers.Timer
            {
                Interval = 5000,
                Enabled = true,
                AutoReset = false
            };
            blockTimer.Elapsed += (object s, System.Timers.ElapsedEventArgs a) =>
            {
                // On the page, the property raises a change notification; off the page, only the
                // static field is cleared, so the state is still lifted for the next visit.
                if (onPage)
                {
                    DeepLinkBlocker = false;
                }
                else
                {
                    deepLinkBlocker = false;
                }
            };
            blockTimer.Start();
        }

        /// <summary>
        /// Appends the Add Profile tile, sets ProfilePageCount to the ceiling of count/6 and
        /// returns only the current page's slice. For example, 9 saved users plus the tile make 10
        /// entries and 2 pages; page 1 starts at index 6 and takes min(6, 4) = 4 entries.
        /// </summary>
        async Task<List<UserAccount>> GetUsers()
        {
            List<UserAccount> users = await userService.Account.GetSavedUsers();

            users.Add(new AddProfile());

            ProfilePageCount = (int)Math.Ceiling(users.Count / (double)6);
            if (CurrentProfilePage == -1)
            {
                CurrentProfilePage = 0;
            }

            if (ProfilePageCount < 2)
            {
                return users;
            }

            int startIndex = CurrentProfilePage * 6;

            return users.GetRange(startIndex, Math.Min(6, users.Count - startIndex));
        }

        private void ChangeWorld(string world)
        {
            // Goes through the ChosenWorld setter so that the choice is saved to phone settings.
            ChosenWorld = world;
        }
    }
}
