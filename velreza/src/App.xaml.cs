/*
 * Prism application for the app. A platform initializer, when given, registers its services first,
 * then RegisterTypes adds the app's services and pages. OnInitialized then sets up logging, Rx
 * error handling, analytics and deep links, and opens UserSelect. The lifecycle overrides keep
 * appOpen and the Asleep subject in step with whether the app is in the foreground, and
 * EmbeddedResourceService finds the app's own resources by file name.
 */
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using Galnovik.Services;
using Galnovik.Services.Content;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.Interfaces;
using Galnovik.Services.User;
using Prism;
using Prism.DryIoc;
using Prism.Ioc;
using ReactiveUI;
using Serilog;
using velreza.Analytics;
using velreza.DeepLinking;
using velreza.ExceptionHandling;
using velreza.Infrastructure;
using velreza.Services;
using velreza.ViewModels;
using velreza.Views;
using Xamarin.Forms.Xaml;

namespace velreza
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : PrismApplication
    {
        /// <summary>
        /// True when the app goes to the background, false when it comes back.
        /// </summary>
        public static Subject<bool> Asleep = new Subject<bool>();

        /// <summary>
        /// False while the app is in the background.
        /// </summary>
        public static bool appOpen;

        /// <summary>
        /// The app's own resource files (images, sounds) by file name.
        /// </summary>
        public IImageResourceService ResourceService { get; } = new EmbeddedResourceService();

        public App() : this(null)
        {
        }

        public App(IPlatformInitializer initializer) : base(initializer)
        {
        }

        /// <summary>
        /// Being async void, this can't be awaited: it returns at the first await, and the
        /// navigation to the first page finishes later.
        /// </summary>
        protected override async void OnInitialized()
        {
            InitializeComponent();

            // Logging is set up first. The platform logger adds its sink to the configuration
            // passed by ref, and only then is the global Log.Logger built from it.
            var loggerConfiguration = new LoggerConfiguration();
            Container.Resolve<IPlatformLogger>().AddSink(ref loggerConfiguration);
            Log.Logger = loggerConfiguration.CreateLogger();

            // Exceptions that ReactiveUI doesn't otherwise handle go to RxUIExHandler.
            RxApp.DefaultExceptionHandler = new RxUIExHandler();

            // The analytics client is given the container's IUserService before it initialises,
            // and then it listens to Asleep for background and foreground changes.
            AnalyticsClient.userService = Container.Resolve<IUserService>();
            AnalyticsClient.InitalizeClient();
            AnalyticsClient.SubscribeToAppSleep(Asleep);

            // The platform's link event outlives this App (a new activity makes a new App), so
            // it keeps one handler.
            var deepLinker = Container.Resolve<IPlatformDeepLinker>();
            // OnLinkReady is static, so this removal also matches a handler added by an earlier
            // App, and the event never holds it twice.
            deepLinker.LinkReady -= OnLinkReady;
            deepLinker.LinkReady += OnLinkReady;

            // The back stack is static too: a new App starts it again, at UserSelect.
            GalnovikViewModelBase.NavigationStack.Clear();
            GalnovikViewModelBase.NavigationStack.Push("UserSelect");
            await NavigationService.NavigateAsync("/UserSelect");
        }

        /// <summary>
        /// Each link goes to the single DeepLinkingService instance, whichever App is current.
        /// </summary>
        static void OnLinkReady(object sender, DeepLinkInfo link) => DeepLinkingService.Instance.HandleLink(link);

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Registered as a ready instance, so every resolve of IUserService, AnalyticsClient's
            // included, gets this one object, built with the app version.
            containerRegistry.RegisterInstance<IUserService>(new UserService(AppVersion.VersionNumber));
            containerRegistry.RegisterSingleton<IContentService, ContentService>();
            // The permission service is resolved while registrations are still being made, so the
            // platform initializer, which runs first, must already have registered it.
            var bluetoothService = new BluetoothService();
            // The transports take the permission service when they are first used.
            bluetoothService.permissionService = Container.Resolve<IPermissionService>();
            containerRegistry.RegisterInstance<IBluetoothService>(bluetoothService);
            containerRegistry.RegisterSingleton<IRatingService, SharedRatingService>();

            // Each page is registered for navigation under its type name. Where a view model is
            // named, it is given explicitly, as with EndScreenFirst and EndScreen_Freestyle, which
            // share EndScreenViewModel.
            containerRegistry.RegisterForNavigation<Calibration>();
            containerRegistry.RegisterForNavigation<Calibration_GO>();
            containerRegistry.RegisterForNavigation<ChallengesHub, ChallengesHubViewModel>();
            containerRegistry.RegisterForNavigation<ChooseNetwork>();
            containerRegistry.RegisterForNavigation<CommunityChallengeDescription>();
            containerRegistry.RegisterForNavigation<Views.CommunityChallengeHistory>();
            containerRegistry.RegisterForNavigation<CreateMatch>();
            containerRegistry.RegisterForNavigation<CropProfilePicture>();
            containerRegistry.RegisterForNavigation<DeviceSelect>();
            containerRegistry.RegisterForNavigation<DifficultySelect>();
            containerRegistry.RegisterForNavigation<EditProfile>();
            containerRegistry.RegisterForNavigation<EditProfilePicture>();
            containerRegistry.RegisterForNavigation<EndScreen>();
            containerRegistry.RegisterForNavigation<EndScreenFirst, EndScreenViewModel>();
            containerRegistry.RegisterForNavigation<EndScreen_Freestyle, EndScreenViewModel>();
            containerRegistry.RegisterForNavigation<Filters>();
            containerRegistry.RegisterForNavigation<FirmwareUpgrade>();
            containerRegistry.RegisterForNavigation<Followers>();
            containerRegistry.RegisterForNavigation<GOConnect>();
            containerRegistry.RegisterForNavigation<GOFirmwareUpgrade>();
            containerRegistry.RegisterForNavigation<Home>();
            containerRegistry.RegisterForNavigation<InDepthLeaderboard>();
            containerRegistry.RegisterForNavigation<LegacyDeviceDetected>();
            containerRegistry.RegisterForNavigation<Login>();
            containerRegistry.RegisterForNavigation<LoginError>();
            containerRegistry.RegisterForNavigation<MatchPreplay>();
            containerRegistry.RegisterForNavigation<PersonalProgress>();
            containerRegistry.RegisterForNavigation<Playback_Freestyle>();
            containerRegistry.RegisterForNavigation<Playback_GO>();
            containerRegistry.RegisterForNavigation<Playback_GO_Video>();
            containerRegistry.RegisterForNavigation<Playback_PunchTracks>();
            containerRegistry.RegisterForNavigation<Playback_Thumboxer>();
            containerRegistry.RegisterForNavigation<Playback_Video>();
            containerRegistry.RegisterForNavigation<Views.Preferences>();
            containerRegistry.RegisterForNavigation<PremiumBlocker>();
            containerRegistry.RegisterForNavigation<Profile>();
            containerRegistry.RegisterForNavigation<PublicProfile>();
            containerRegistry.RegisterForNavigation<Questionnaire_DOB>();
            containerRegistry.RegisterForNavigation<Questionnaire_Experience>();
            containerRegistry.RegisterForNavigation<Questionnaire_Gender>();
            containerRegistry.RegisterForNavigation<Questionnaire_Genre>();
            containerRegistry.RegisterForNavigation<Questionnaire_Goals>();
            containerRegistry.RegisterForNavigation<Questionnaire_Location>();
            containerRegistry.RegisterForNavigation<Questionnaire_Personalize>();
            containerRegistry.RegisterForNavigation<Questionnaire_ProfileImage>();
            containerRegistry.RegisterForNavigation<Questionnaire_Status>();
            containerRegistry.RegisterForNavigation<Questionnaire_UsePlan>();
            containerRegistry.RegisterForNavigation<Questionnaire_Weight>();
            containerRegistry.RegisterForNavigation<ResetPassword>();
            containerRegistry.RegisterForNavigation<SetDailyPunchGoal>();
            containerRegistry.RegisterForNavigation<SignUp>();
            containerRegistry.RegisterForNavigation<SupportMenu>();
            containerRegistry.RegisterForNavigation<TrackSelect>();
            containerRegistry.RegisterForNavigation<TrackSelectGrid, TrackSelectViewModel>();
            containerRegistry.RegisterForNavigation<UserSelect>();
            containerRegistry.RegisterForNavigation<Workout>();
            containerRegistry.RegisterForNavigation<WorkoutSelect, WorkoutSelectViewModel>();
        }

        protected override void OnStart()
        {
            // OnStart only sets appOpen and reports the opening to analytics. It publishes nothing
            // to Asleep, whose first value comes with the first trip to the background.
            appOpen = true;
            AnalyticsClient.AppOpened();
        }

        protected override void OnSleep()
        {
            // Going to the background publishes true and coming back publishes false, so
            // subscribers such as the analytics client see each change.
            appOpen = false;
            Asleep.OnNext(true);
        }

        protected override void OnResume()
        {
            appOpen = true;
            Asleep.OnNext(false);
        }

        /// <summary>
        /// Finds a resource of the app's assembly by its file name, whatever folder it was
        /// embedded from; null when there is none.
        /// </summary>
        class EmbeddedResourceService : IImageResourceService
        {
            /// <summary>
            /// Matches a name exactly, or as the end after a dot: "logo.png" finds
            /// "velreza.Images.logo.png" but not "velreza.Images.biglogo.png". When several match,
            /// the first wins. The caller owns the returned stream.
            /// </summary>
            public Stream GetStream(string filename)
            {
                var assembly = typeof(App).GetTypeInfo().Assembly;
                var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n == filename || n.EndsWith("." + filename));
                return name == null ? null : assembly.GetManifestResourceStream(name);
            }
        }
    }
}
