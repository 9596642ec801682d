// Stand-in for Xamarin.Forms.Platform.Android's platform services: the main thread is the main Looper;
// timers and the animation ticker run on it; sizes are estimated, since nothing is drawn; the app's file store
// is a folder under VELREZA_APP_DATA.
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    sealed class AndroidPlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();

        static Handler MainHandler => new Handler(Looper.MainLooper);

        public bool IsInvokeRequired => Looper.MyLooper() != Looper.MainLooper;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// Always Light here, while the Android platform follows the system's night mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => MainHandler.Post(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            var handler = MainHandler;
            long delay = (long)interval.TotalMilliseconds;
            void Tick()
            {
                if (callback())
                    handler.PostDelayed(Tick, delay);
            }
            handler.PostDelayed(Tick, delay);
        }

        public Ticker CreateTicker() => new LooperTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                var text = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                    text.Append(b.ToString("x2"));
                return text.ToString();
            }
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        /// <summary>
        /// Every name gives Color.Default here, while the Android platform looks the name up among
        /// Android's system colors.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => new AppFileStore();

        /// <summary>Headless: no browser opens.</summary>
        public void OpenUriAction(Uri uri)
        {
        }

        public void QuitApplication() => Looper.MainLooper.Quit();

        /// <summary>Nothing is drawn: a text's size is estimated from its length and font size.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            string text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as Entry)?.Text ?? (view as Editor)?.Text;
            if (string.IsNullOrEmpty(text))
                return new SizeRequest(Size.Zero);
            double fontSize = view is IFontElement font && font.FontSize > 0 ? font.FontSize : 14;
            double width = text.Length * fontSize * 0.6;
            double lines = 1;
            if (width > widthConstraint && widthConstraint > 0)
            {
                lines = Math.Ceiling(width / widthConstraint);
                width = widthConstraint;
            }
            return new SizeRequest(new Size(width, lines * fontSize * 1.2));
        }
    }

    /// <summary>The app's private file store (UriImageSource caches downloads in it): a folder under VELREZA_APP_DATA.</summary>
    sealed class AppFileStore : IIsolatedStorageFile
    {
        readonly string root = Path.Combine(Environment.GetEnvironmentVariable("VELREZA_APP_DATA") is string data && data.Length > 0
            ? data : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "velreza"), "IsolatedStorage");

        string Full(string path) => Path.Combine(root, path);

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(Full(path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }

    /// <summary>The animation ticker: about 60 signals a second on the main Looper while enabled.</summary>
    sealed class LooperTicker : Ticker
    {
        int generation;

        protected override void EnableTimer()
        {
            int mine = ++generation;
            var handler = new Handler(Looper.MainLooper);
            void Frame()
            {
                if (mine != generation)
                    return;
                SendSignals();
                handler.PostDelayed(Frame, 16);
            }
            // The ticker uses a fixed 16 millisecond delay here, while the Android platform's
            // ticker follows the display's frames.
            handler.PostDelayed(Frame, 16);
        }

        protected override void DisableTimer() => generation++;
    }

    /// <summary>The phone's screen: 1080 x 2340 pixels at 2.75 pixels per unit, held upright.</summary>
    sealed class AndroidDeviceInfo : DeviceInfo
    {
        internal const double Density = 2.75;

        public AndroidDeviceInfo()
        {
            // Always portrait here, with a fixed screen size, while the Android platform updates
            // orientation and size as the device turns.
            CurrentOrientation = DeviceOrientation.Portrait;
        }

        public override Size PixelScreenSize => new Size(1080, 2340);

        public override Size ScaledScreenSize => new Size(1080 / Density, 2340 / Density);

        public override double ScalingFactor => Density;
    }

    /// <summary>The system styles Device.Styles names, as plain label styles.</summary>
    sealed class AndroidSystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var resources = new ResourceDictionary();
            // These styles carry no setters, while the Android platform's set font size and color
            // from the theme's text appearances.
            foreach (var key in new[] { Device.Styles.TitleStyleKey, Device.Styles.SubtitleStyleKey, Device.Styles.BodyStyleKey,
                                        Device.Styles.ListItemTextStyleKey, Device.Styles.ListItemDetailTextStyleKey, Device.Styles.CaptionStyleKey })
                resources[key] = new Style(typeof(Label));
            return resources;
        }
    }
}
