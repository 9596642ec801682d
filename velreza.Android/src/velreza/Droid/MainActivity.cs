using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Plugin.ImageEdit;
using velreza.DeepLinking;
using velreza.Infrastructure;
using Xamarin.CommunityToolkit.Initializer;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using static Galnovik.Services.Content.ContentTypes;

namespace velreza.Droid
{
    [Activity(Label = "Galnovik", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// The runtime's exception events are static: the handler of a new activity replaces the one before.
        /// </summary>
        static ExceptionHandler_Droid exceptionHandler;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Every exception nothing else catches is logged and shown in the support alert.
            if (exceptionHandler != null)
            {
                AppDomain.CurrentDomain.UnhandledException -= exceptionHandler.CurrentDomainOnUnhandledException;
                TaskScheduler.UnobservedTaskException -= exceptionHandler.TaskSchedulerOnUnobservedTaskException;
                AndroidEnvironment.UnhandledExceptionRaiser -= exceptionHandler.AndroidEnvironmentOnUnhandledException;
            }
            exceptionHandler = new ExceptionHandler_Droid(this);
            AppDomain.CurrentDomain.UnhandledException += exceptionHandler.CurrentDomainOnUnhandledException;
            TaskScheduler.UnobservedTaskException += exceptionHandler.TaskSchedulerOnUnobservedTaskException;
            AndroidEnvironment.UnhandledExceptionRaiser += exceptionHandler.AndroidEnvironmentOnUnhandledException;

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Forms.Init(this, savedInstanceState);
            new XCTInitCaller().CallInit();

            // The volume service reads the media volume, and hears of its changes, through these.
            VolumeService.AudioManager = (AudioManager)GetSystemService(AudioService);
            ContentResolver.RegisterContentObserver(Android.Provider.Settings.System.ContentUri, true, new SettingsContentObserver(new Handler()));

            // The crop screen for a new profile photo.
            CropService.androidCropFunction = CropPhoto;

            LoadApplication(new GalnovikBUO(new AndroidInitializer()));

            // Opened from a link, the launching intent's data is that link: the deep linker gets its query's fields.
            // Opened without one, the deep linker says so, and UserSelect stops blocking taps.
            var link = Intent?.Data;
            AndroidDeepLinker.Instance.OnLinkReady(link == null ? new DeepLinkInfo() : new DeepLinkInfo
            {
                Link = true,
                TargetScreen = link.GetQueryParameter(nameof(DeepLinkInfo.TargetScreen)),
                ContentId = link.GetQueryParameter(nameof(DeepLinkInfo.ContentId)),
                ChallengeId = int.TryParse(link.GetQueryParameter(nameof(DeepLinkInfo.ChallengeId)), out var challengeId) ? challengeId : null,
                GameType = Enum.TryParse(link.GetQueryParameter(nameof(DeepLinkInfo.GameType)), out WorkoutTypes gameType) ? gameType : WorkoutTypes.None,
            });
        }

        /// <summary>
        /// Crops the picked photo to its centre square (the crop screen's frame as the user accepts it),
        /// 320 wide like the iOS crop, saves it in the cache and hands its path back.
        /// </summary>
        static async void CropPhoto(Action<string> onSuccess)
        {
            using (var image = await CrossImageEdit.Current.CreateImageAsync(File.ReadAllBytes(CropService.imageFile)))
            {
                var side = Math.Min(image.Width, image.Height);
                CropService.CroppedImage = image.Crop((image.Width - side) / 2, (image.Height - side) / 2, side, side).Resize(320, 0).ToPng();
            }
            var path = Path.Combine(Xamarin.Essentials.FileSystem.CacheDirectory, "CroppedProfilePicture.png");
            File.WriteAllBytes(path, CropService.CroppedImage);
            onSuccess(path);
        }
    }
}
