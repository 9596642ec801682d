using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Galnovik.Services;
using Galnovik.XamarinForms.Themes;
using Plugin.SimpleAudioPlayer;
using Prism.Ioc;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Timer = System.Timers.Timer;

namespace velreza.Controls
{
    /// <summary>
    ///     A view that shows the song details and a circular countdown.
    ///     When the start command is executed, it will become visible, then play an audio file.
    ///     While the audio file is playing, it will fill the circle with a lighter color to show
    ///     progress and count down the number displayed in the middle.
    ///     After the audio finished playing, it will fire off the countdown completed command.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Countdown
    {
        public static BindableProperty SongNameProperty = BindableProperty.Create("SongName", typeof(string),
            typeof(Countdown), string.Empty, BindingMode.OneWay, null, SongNamePropertyChanged);

        public static BindableProperty SongLengthProperty = BindableProperty.Create("SongLength", typeof(string),
            typeof(Countdown), string.Empty, BindingMode.OneWay, null, SongLengthPropertyChanged);

        public static BindableProperty CountdownDoneCommandProperty = BindableProperty.Create("CountdownDoneCommand",
            typeof(ICommand), typeof(Countdown), null, BindingMode.OneWay, null, CountdownDonePropertyChanged);

        public static BindableProperty StartCommandProperty = BindableProperty.Create("StartCommand", typeof(ICommand),
            typeof(Countdown), null, BindingMode.OneWayToSource, null, StartCommandPropertyChanged);

        private readonly SKColor

            //Get colors from theme
            backgroundColor,
            fillColor;

        /// <summary>
        /// This is the name of the executing assembly and is used as the manifest resource prefix.
        /// </summary>
        private readonly string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;

        //Animation objects
        private float countdownProgress; //0 to 1.0

        //Audio countdown player
        private ISimpleAudioPlayer
            audioPlayer;

        //The displayed progress in the middle of the screen
        private int displayedCountdownProgress;

        /// <summary>
        /// Set under isCountingRunningLock in StartCountdown so that two fast start calls cannot
        /// both pass the check.
        /// </summary>
        private bool isCountdownRunning;

        private readonly object isCountingRunningLock = new object();

        //How long the countdown should be
        private const int CountdownLength = 3;
        /// <summary>
        /// Together with the 50 ms animation interval, this makes one tick per 1/20 s.
        /// </summary>
        private const int AnimationFPS = 20;

        public Countdown()
        {
            // The command is created before InitializeComponent. The property is OneWayToSource,
            // so this instance is pushed out to the bound source.
            StartCommand = new Command(() => { StartCountdown(); });

            InitializeComponent();

            // If TryParse fails, the color is left as the default SKColor and the circle is drawn
            // with it.
            SKColor.TryParse(DarkTheme.GetColorByName("PrimaryMain"), out fillColor);
            SKColor.TryParse(DarkTheme.GetColorByName("NeutralsGray1"), out backgroundColor);

            countdownCircle.PaintSurface += DrawCountdownCircle;
        }

        /// <summary>
        ///     The song name to be displayed
        /// </summary>
        public string SongName
        {
            get => (string) GetValue(SongNameProperty);
            set => SetValue(SongNameProperty, value);
        }

        /// <summary>
        ///     The song length to be displayed
        /// </summary>
        public string SongLength
        {
            get => (string) GetValue(SongLengthProperty);
            set => SetValue(SongLengthProperty, value);
        }

        /// <summary>
        ///     Will execute this command when the countdown is done
        /// </summary>
        public ICommand CountdownDoneCommand
        {
            get => (ICommand) GetValue(CountdownDoneCommandProperty);
            set => SetValue(CountdownDoneCommandProperty, value);
        }

        /// <summary>
        ///     A command that this control would hook on to so users can start the countdown
        /// </summary>
        public ICommand StartCommand
        {
            get => (ICommand) GetValue(StartCommandProperty);
            set => SetValue(StartCommandProperty, value);
        }

        /// <summary>
        /// Each of these callbacks assigns the new value back to the property it came from;
        /// SetValue sees no change, so nothing runs again.
        /// </summary>
        private static void SongNamePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (((Countdown) bindable) != null)
                ((Countdown) bindable).SongName = (string) newValue;
        }

        private static void SongLengthPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (((Countdown) bindable) != null)
                ((Countdown) bindable).SongLength = (string) newValue;
        }

        private static void CountdownDonePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (((Countdown) bindable) != null)
                ((Countdown) bindable).CountdownDoneCommand = (ICommand) newValue;
        }

        private static void StartCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (((Countdown) bindable) != null)
                ((Countdown) bindable).StartCommand = (ICommand) newValue;
        }

        /// <summary>
        ///     Start the countdown and play the audio
        /// </summary>
        public async void StartCountdown()
        {
            //Don't do a countdown if this control is already counting
            lock (isCountingRunningLock)
            {
                if (isCountdownRunning) return;
                isCountdownRunning = true;
            }

            //Initalize the audio player and load the asset
            audioPlayer = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
            // GetStreamFromFile joins the executing assembly's name and this name, but reads from
            // the assembly that holds App.
            audioPlayer.Load(GetStreamFromFile("Audio.Countdown.wav"));

            //Make the animation visible
            countdownLayout.Opacity = 1;
            countdownLayout.IsVisible = true;

            //Setup the animation timers
            var animationTimer = new Timer {Interval = 50};
            // Timer events fire on a thread-pool thread, so UI changes in the handlers are sent
            // with Device.BeginInvokeOnMainThread.
            animationTimer.Elapsed += AnimationUpdate;

            var audioTimer = new Timer {Interval = 1000};
            audioTimer.Elapsed += AudioUpdate;

            //Reset the progress display such that it would display "3"
            displayedCountdownProgress = CountdownLength;
            countdownLabel.Text = displayedCountdownProgress.ToString();
            countdownProgress = 0;

            //Start the timer
            animationTimer.Start();
            audioTimer.Start();

            //Resolve the user's headunit volume service
            ContainerLocator.Container.Resolve<IVolumeService>();

            audioPlayer.Play();

            //Register code to be executed when the audio player has finished
            audioPlayer.PlaybackEnded += (sender, args) =>
            {
                //Run the assigned "OnDone" action
                CountdownDoneCommand?.Execute(null);
                // This reset happens outside isCountingRunningLock and only once playback has
                // ended. Until then StartCountdown returns at once, even after the overlay has
                // faded.
                isCountdownRunning = false;
                //Dispose the audio player in a separate thread
                Task.Run(async () =>
                {
                    // The player is disposed off the UI thread about 100 ms after PlaybackEnded,
                    // after the handler has returned.
                    await Task.Delay(100); //Wait for a bit before stopping
                    audioPlayer.Dispose();
                });
            };

            // The fade is timed by this delay and not by playback, so the overlay can hide before
            // or after PlaybackEnded fires and the done command runs.
            await Task.Delay(CountdownLength * 1000);

            //Set to zero so that rounding errors are correct
            countdownLabel.Text = "0";

            //Add a fade out effect for this control
            await countdownLayout.FadeTo(0, 200);

            //Hide the control completely
            countdownLayout.IsVisible = false;
        }

        /// <summary>
        ///     A timer that updates the countdown text displayed in the middle of the screen
        /// </summary>
        private void AudioUpdate(object sender, ElapsedEventArgs e)
        {
            // The label starts at 3 and drops once a second to 2 and then 1. The timer stops
            // instead of showing 0; StartCountdown sets "0" itself after its own delay.
            if (displayedCountdownProgress <= 1)
            {
                ((Timer) sender).Stop();
                return;
            }

            displayedCountdownProgress--;
            Device.BeginInvokeOnMainThread(() => { countdownLabel.Text = displayedCountdownProgress.ToString(); });
        }

        /// <summary>
        ///     A timer that updates the animation for the circle
        /// </summary>
        private void AnimationUpdate(object sender, ElapsedEventArgs e)
        {
            //Stop this timer once the progress maxes out
            if (countdownProgress >= 1)
            {
                ((Timer) sender).Stop();
                return;
            }

            // Each tick adds 1/(20*3) = 1/60, so the ring fills after about 60 ticks of 50 ms,
            // which is 3 seconds. Float steps may leave it a hair under 1, so one extra tick can
            // run before the stop check.
            countdownProgress += 1.0f / (AnimationFPS * CountdownLength);
            Device.BeginInvokeOnMainThread(() => { countdownCircle.InvalidateSurface(); });
        }

        /// <summary>
        ///     Draws the circle for the countdown animation.
        /// </summary>
        private void DrawCountdownCircle(object sender, SKPaintSurfaceEventArgs args)
        {
            var info = args.Info;
            var surface = args.Surface;
            var canvas = surface.Canvas;

            //Clear the canvas to get rid of any drawings. There should be no drawings, however, so this isn't important.
            canvas.Clear();

            //Define the rectangle where the circle would be drawn in
            var outlineRectangle = new SKRect(20, 20, info.Width - 20, info.Height - 20);

            //Create a "paint" object that defines the style of the background circle
            var paint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 20,
                Color = backgroundColor,
                StrokeCap = SKStrokeCap.Square,
                IsAntialias = true
            };

            //Create a "paint" object that defines the style of the circle once the animation is being done
            var progressPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 20,
                Color = fillColor,
                StrokeCap = SKStrokeCap.Square,
                IsAntialias = true,
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Solid, 10)
            };

            //Create a "path" object that defines that actual shape of the object
            using var pathBackground = new SKPath();
            pathBackground.AddArc(outlineRectangle, 0, 360); //0-360 deg

            //Draw the background circle to the canvass
            canvas.DrawPath(pathBackground, paint);

            //The progress circle
            pathBackground.Reset();
            // The arc starts at -90 degrees, the top of the circle, and sweeps clockwise by 360
            // times the progress, so 0.5 gives a half ring.
            pathBackground.AddArc(outlineRectangle, -90, 360 * countdownProgress);
            canvas.DrawPath(pathBackground, progressPaint);
        }

        /// <summary>
        ///     A helper method to get the file's stream directly from the assembly.
        /// </summary>
        private Stream GetStreamFromFile(string filename)
        {
            return typeof(App).GetTypeInfo().Assembly.GetManifestResourceStream($"{assemblyName}.{filename}");
        }
    }
}
