/*
 * A popup card that shows a title and either a plain message or a content item, with two action
 * buttons and an optional audio preview of that content. Each bindable property's change callback
 * copies the new value straight into a named XAML element. Setting DisplayContent replaces the
 * message with the content grid, enlarges the title row and binds the preview button to
 * PlayPreview. PlayPreview, StopPreview and OnPreviewTimeUp share previewPlaying,
 * playPreviewCancel and endTimer under previewLock. Pressing either action button runs the
 * caller's command and then stops any preview that is playing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Timers;
using System.Windows.Input;
using velreza.Infrastructure;
using Galnovik.Services.Content;
using Plugin.SimpleAudioPlayer;
using Serilog;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QuestionnairePopup : Sharpnado.MaterialFrame.MaterialFrame
    {
        /// <summary>
        /// The text properties reach their labels or buttons only through these callbacks, and
        /// Xamarin.Forms raises them only when the value changes. While a property stays at its
        /// empty-string default, the element keeps whatever text the XAML gave it.
        /// </summary>
        public static BindableProperty TitleProperty =
            BindableProperty.Create(nameof(Title), typeof(string), typeof(QuestionnairePopup), propertyChanged: TitlePropertyChanged, defaultBindingMode: BindingMode.OneWay, defaultValue: string.Empty);

        public static BindableProperty MessageProperty =
            BindableProperty.Create(nameof(Message), typeof(string), typeof(QuestionnairePopup), propertyChanged: MessagePropertyChanged, defaultBindingMode: BindingMode.OneWay, defaultValue: string.Empty);

        public static BindableProperty AdvanceButtonTextProperty =
            BindableProperty.Create(nameof(AdvanceButtonText), typeof(string), typeof(QuestionnairePopup), propertyChanged: AdvanceButtonTextPropertyChanged, defaultBindingMode: BindingMode.OneWay, defaultValue: string.Empty);

        public static BindableProperty DeclineButtonTextProperty =
            BindableProperty.Create(nameof(DeclineButtonText), typeof(string), typeof(QuestionnairePopup), propertyChanged: DeclineButtonTextPropertyChanged, defaultBindingMode: BindingMode.OneWay, defaultValue: string.Empty);

        /// <summary>
        /// The command properties have no default value. Their callbacks wrap the supplied command,
        /// so the button never holds the caller's command directly.
        /// </summary>
        public static BindableProperty AdvanceButtonCommandProperty =
            BindableProperty.Create(nameof(AdvanceButtonCommand), typeof(ICommand), typeof(QuestionnairePopup), propertyChanged: AdvanceButtonCommandPropertyChanged, defaultBindingMode: BindingMode.OneWay);

        public static BindableProperty DeclineButtonCommandProperty =
            BindableProperty.Create(nameof(DeclineButtonCommand), typeof(ICommand), typeof(QuestionnairePopup), propertyChanged: DeclineButtonCommandPropertyChanged, defaultBindingMode: BindingMode.OneWay);

        public static BindableProperty DisplayContentProperty =
            BindableProperty.Create(nameof(DisplayContent), typeof(Content), typeof(QuestionnairePopup), propertyChanged: DisplayContentPropertyChanged, defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// Guards previewPlaying and the check of playPreviewCancel, which both the UI thread and
        /// the timer thread reach.
        /// </summary>
        private object previewLock = new object();
        private bool previewPlaying = false;
        /// <summary>
        /// Holds the title row's XAML height, captured on the first content assignment, so the
        /// doubling is always applied to the original value.
        /// </summary>
        private double? titleRowBaseHeight;
        /// <summary>
        /// Interval is 15e3 ms, so a preview plays for 15 seconds before OnPreviewTimeUp stops it.
        /// </summary>
        private Timer endTimer = new Timer(15e3);
        /// <summary>
        /// PlayPreview replaces this for every new preview. StopPreview cancels it so that a
        /// preview still loading never reaches Play.
        /// </summary>
        private System.Threading.CancellationTokenSource playPreviewCancel = new System.Threading.CancellationTokenSource();

        public QuestionnairePopup()
        {
            InitializeComponent();

            // A radius of half the height gives rounded ends, for example a height of 48 gives
            // radius 24. It is recomputed on every resize, so it follows layout changes.
            advanceButton.SizeChanged += (s, e) => advanceButton.CornerRadius = (int)(advanceButton.Height / 2);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        static void TitlePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (QuestionnairePopup)bindable;
            if (control != null)
            {
                control.titleLabel.Text = (string)newValue;
            }
        }

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        static void MessagePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (QuestionnairePopup)bindable;
            if (control != null)
            {
                control.messageLabel.Text = (string)newValue;
            }
        }

        public string AdvanceButtonText
        {
            get => (string)GetValue(AdvanceButtonTextProperty);
            set => SetValue(AdvanceButtonTextProperty, value);
        }

        static void AdvanceButtonTextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (QuestionnairePopup)bindable;
            if (control != null)
            {
                control.advanceButton.Text = (string)newValue;
            }
        }

        public string DeclineButtonText
        {
            get => (string)GetValue(DeclineButtonTextProperty);
            set => SetValue(DeclineButtonTextProperty, value);
        }

        static void DeclineButtonTextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (QuestionnairePopup)bindable;
            if (control != null)
            {
                control.declineButton.Text = (string)newValue;
            }
        }

        public ICommand AdvanceButtonCommand
        {
            get => (ICommand)GetValue(AdvanceButtonCommandProperty);
            set => SetValue(AdvanceButtonCommandProperty, value);
        }

        static void AdvanceButtonCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var target = (QuestionnairePopup)bindable;
            if (target != null)
            {
                // The caller's command runs first with a null parameter; a null command is skipped
                // by `?.`. The preview is stopped in either case. StopPreview enters previewLock
                // again through OnPreviewTimeUp on the same thread, and the Monitor-based lock
                // allows that.
                target.advanceButton.Command = new Command(() =>
                 {
                     ((ICommand)newValue)?.Execute(null);
                     lock (target.previewLock)
                     {
                         if (target.previewPlaying)
                         {
                             target.StopPreview();
                         }
                     }
                 });
            }
        }

        public ICommand DeclineButtonCommand
        {
            get => (ICommand)GetValue(DeclineButtonCommandProperty);
            set => SetValue(DeclineButtonCommandProperty, value);
        }

        static void DeclineButtonCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var target = (QuestionnairePopup)bindable;
            if (target != null)
            {
                // Same wrapping as the advance button: the caller's command runs first, then any
                // playing preview is stopped under previewLock.
                target.declineButton.Command = new Command(() =>
                {
                    ((ICommand)newValue)?.Execute(null);
                    lock (target.previewLock)
                    {
                        if (target.previewPlaying)
                        {
                            target.StopPreview();
                        }
                    }
                });
            }
        }

        public Content DisplayContent
        {
            get => (Content)GetValue(DisplayContentProperty);
            set => SetValue(DisplayContentProperty, value);
        }

        static void DisplayContentPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var target = (QuestionnairePopup)bindable;
            if (target != null)
            {
                // Clearing the content shows the message label again and hides the content grid.
                if (newValue == null)
                {
                    target.messageLabel.IsVisible = true;
                    target.contentGrid.IsVisible = false;
                }
                else
                {
                    var newContent = (Content)newValue;

                    // Sets the title row to twice its XAML height whenever non-null content is
                    // assigned.
                    if (target.titleRowBaseHeight == null)
                    {
                        // Read only while the field is null. Repeated assignments therefore keep
                        // the row at the same size, for example 40 becomes 80 each time rather
                        // than 80, then 160.
                        target.titleRowBaseHeight = target.titleRow.Height.Value;
                    }
                    target.titleRow.Height = target.titleRowBaseHeight.Value * 2;

                    target.messageLabel.IsVisible = false;
                    target.contentGrid.IsVisible = true;

                    target.premiumLabel.IsVisible = newContent.Premium;
                    target.lengthLabel.Text = newContent.Length;

                    target.artistLabel.Text = newContent.Artist;
                    target.contentNameLabel.Text = newContent.Name;
                    target.contentImage.Source = newContent.ImageURL;

                    // The lambda captures this particular content item. Assigning different
                    // content replaces the command, so the preview always plays the most recent
                    // item.
                    target.previewButton.Command = new Command(() => { target.PlayPreview(newContent); });
                }
            }
        }

        private void ContentGridSizeChanged(object sender, System.EventArgs e)
        {
            // Ties the grid's width to the image's rendered height, so the grid grows and shrinks
            // with the image.
            contentGrid.WidthRequest = contentImage.Height;
        }

        private async void PlayPreview(Content content)
        {
            // Acts as a toggle. A press during playback stops the preview and returns. Otherwise
            // it marks playback as started and creates a fresh cancellation source before any
            // awaits, so a second press during loading is treated as a stop.
            lock (previewLock)
            {
                if (previewPlaying)
                {
                    StopPreview();
                    return;
                }
                else
                {
                    previewPlaying = true;
                    playPreviewCancel = new System.Threading.CancellationTokenSource();
                }
            }

            // Shows the pause icon at once, while the audio is still loading.
            previewButton.ResourceId = "velreza.Images.Playback.PauseButton.svg";

            try
            {
                var previewPlayer = CrossSimpleAudioPlayer.Current;
                var stream = await content.GetAudio();
                await OGGtoWAVConverter.PlatformLoad(previewPlayer, stream);
            }
            catch (Exception e)
            {
                // If loading fails, the error is logged and OnPreviewTimeUp resets the player, the
                // icon and the flag, so the next press starts over.
                Log.Error(e, e.Message);
                OnPreviewTimeUp(null, null);
                return;
            }

            // The preview starts from the middle of the track, for example at 60 s for a 120 s
            // track.
            CrossSimpleAudioPlayer.Current.Seek(CrossSimpleAudioPlayer.Current.Duration / 2);

            lock (previewLock)
            {
                // StopPreview may have run during the awaits above. It has already reset the
                // state, so this only skips starting playback.
                if (playPreviewCancel.IsCancellationRequested)
                {
                    return;
                }
            }

            CrossSimpleAudioPlayer.Current.Play();

            // AutoReset false makes the timer fire once, 15 seconds after Play, and the elapsed
            // handler stops the preview.
            endTimer.Elapsed += OnPreviewTimeUp;
            endTimer.AutoReset = false;
            endTimer.Start();
        }

        private void StopPreview()
        {
            // Cancels first so that a PlayPreview still loading returns before Play. Stopping the
            // timer prevents a later callback from stopping a newer preview.
            playPreviewCancel.Cancel();
            endTimer.Stop();

            OnPreviewTimeUp(null, null);

            previewButton.ResourceId = "velreza.Images.Playback.PlayButton.svg";
        }

        /// <summary>
        /// Also runs from the timer on a worker thread, so the icon change here is posted to the
        /// UI thread.
        /// </summary>
        private void OnPreviewTimeUp(object sender, EventArgs args)
        {
            // Stops the shared player instance, the same one PlayPreview loaded and started.
            CrossSimpleAudioPlayer.Current.Stop();
            Device.BeginInvokeOnMainThread(() => previewButton.ResourceId = "velreza.Images.Playback.PlayButton.svg");
            lock (previewLock)
            {
                // Cleared last, under the lock, so the next preview press starts playback instead
                // of acting as a stop.
                previewPlaying = false;
            }
        }
    }
}
