using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Xamarin.CommunityToolkit.Initializer;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace velreza.Droid
{
    [Activity(Label = "Galnovik", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Every exception nothing else catches is logged and shown in the support alert.
            var exceptionHandler = new ExceptionHandler_Droid(this);
            AppDomain.CurrentDomain.UnhandledException += exceptionHandler.CurrentDomainOnUnhandledException;
            TaskScheduler.UnobservedTaskException += exceptionHandler.TaskSchedulerOnUnobservedTaskException;
            AndroidEnvironment.UnhandledExceptionRaiser += exceptionHandler.AndroidEnvironmentOnUnhandledException;

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Forms.Init(this, savedInstanceState);
            new XCTInitCaller().CallInit();

            // The volume service reads the media volume, and hears of its changes, through these.
            VolumeService.AudioManager = (AudioManager)GetSystemService(AudioService);
            ContentResolver.RegisterContentObserver(Android.Provider.Settings.System.ContentUri, true, new SettingsContentObserver(new Handler()));

            LoadApplication(new GalnovikBUO(new AndroidInitializer()));
        }
    }
}
