/*
 * A Grid overlay for a playback screen: bindable properties push their values into named child
 * views through static property-changed callbacks, and three event handlers write user input back
 * into those properties. A tap toggles OverlayUp, whose callback shows or hides the top bar,
 * volume area, background, both labels, the checkbox layout and the pause button together. Volume
 * and OverlayUp are TwoWay and UseOnMomentStop is OneWayToSource, so changes made inside the
 * control reach a bound source. AlwaysShowPauseButton and LowerPauseButton are plain flags, not
 * bindable, and change the layout only when set to true.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TapOverlay : Grid
    {
        /// <summary>
        /// A callback runs only when a new value differs from the stored one, so these defaults
        /// (true, null, empty strings, 0, false) are never pushed into the child views; the
        /// children keep the state InitializeComponent gave them until a different value arrives.
        /// </summary>
        public static BindableProperty TapEnabledProperty = BindableProperty.Create(nameof(TapEnabled), typeof(bool), typeof(TapOverlay), true, BindingMode.OneWay, null, TapEnabledPropertyChanged);
        public static BindableProperty ExitCommandProperty = BindableProperty.Create(nameof(ExitCommand), typeof(ICommand), typeof(TapOverlay), null, BindingMode.OneWay, null, ExitCommandPropertyChanged);
        public static BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(TapOverlay), String.Empty, BindingMode.OneWay, null, TitlePropertyChanged);
        public static BindableProperty SubtitleProperty = BindableProperty.Create(nameof(Subtitle), typeof(string), typeof(TapOverlay), String.Empty, BindingMode.OneWay, null, SubtitlePropertyChanged);
        /// <summary>
        /// TwoWay with a feedback path: VolumeSliderChanged writes the slider value into Volume,
        /// whose callback writes the same number back into the slider; because the value is
        /// unchanged, the slider raises no further change and the cycle stops.
        /// </summary>
        public static BindableProperty VolumeProperty = BindableProperty.Create(nameof(Volume), typeof(double), typeof(TapOverlay), 0d, BindingMode.TwoWay, null, VolumePropertyChanged);
        public static BindableProperty VolumeDraggedCommandProperty = BindableProperty.Create(nameof(VolumeDraggedCommand), typeof(ICommand), typeof(TapOverlay), null, BindingMode.OneWay, null, VolumeDraggedCommandPropertyChanged);
        public static BindableProperty IsPausedProperty = BindableProperty.Create(nameof(IsPaused), typeof(bool), typeof(TapOverlay), false, BindingMode.OneWay, null, IsPausedPropertyChanged);
        public static BindableProperty PauseCommandProperty = BindableProperty.Create(nameof(PauseCommand), typeof(ICommand), typeof(TapOverlay), null, BindingMode.OneWay, null, PauseCommandPropertyChanged);
        public static BindableProperty WorkoutTitleProperty = BindableProperty.Create(nameof(WorkoutTitle), typeof(string), typeof(TapOverlay), String.Empty, BindingMode.OneWay, null, WorkoutTitlePropertyChanged);
        public static BindableProperty WorkoutArtistProperty = BindableProperty.Create(nameof(WorkoutArtist), typeof(string), typeof(TapOverlay), String.Empty, BindingMode.OneWay, null, WorkoutArtistPropertyChanged);
        /// <summary>
        /// TwoWay, so a toggle from OverlayTapped reaches the bound source, and a value set by the
        /// source runs the same show/hide callback.
        /// </summary>
        public static BindableProperty OverlayUpProperty = BindableProperty.Create(nameof(OverlayUp), typeof(bool), typeof(TapOverlay), false, BindingMode.TwoWay, null, OverlayUpPropertyChanged);
        /// <summary>
        /// Has no change callback; OneWayToSource sends the checkbox state out to the binding
        /// source, and values set on the source do not flow back into the control.
        /// </summary>
        public static BindableProperty UseOnMomentStopProperty = BindableProperty.Create(nameof(UseOnMomentStop), typeof(bool), typeof(TapOverlay), false, BindingMode.OneWayToSource, null);

        /// <summary>
        /// Backing fields for the two non-bindable layout flags.
        /// </summary>
        private bool alwaysShowPauseButton;
        private bool lowerPauseButton;

        public TapOverlay()
        {
            InitializeComponent();

            // Empties useOnMomentStopLayout as soon as the XAML has built it;
            // OverlayUpPropertyChanged still toggles the visibility of the now-empty layout.
            useOnMomentStopLayout.Children.Clear();
        }

        public bool AlwaysShowPauseButton
        {
            get { return alwaysShowPauseButton; }
            set
            {
                // Setting false does not hide the button; it is only read again the next time
                // OverlayUp changes, at the pause button line of that callback.
                if (value)
                {
                    pauseButton.IsVisible = true;
                }

                alwaysShowPauseButton = value;
            }
        }

        public bool LowerPauseButton
        {
            get { return lowerPauseButton; }
            set
            {
                // Swaps rows so the pause layout sits in row 3 under the checkbox layout in row 2;
                // setting false later stores the flag but leaves the rows as they are.
                if (value)
                {
                    Grid.SetRow(pauseButtonLayout, 3);
                    Grid.SetRow(useOnMomentStopLayout, 2);
                }

                lowerPauseButton = value;
            }
        }

        public bool TapEnabled
        {
            get => (bool)GetValue(TapEnabledProperty);
            set => SetValue(TapEnabledProperty, value);
        }

        public ICommand ExitCommand
        {
            get => (ICommand)GetValue(ExitCommandProperty);
            set => SetValue(ExitCommandProperty, value);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Subtitle
        {
            get => (string)GetValue(SubtitleProperty);
            set => SetValue(SubtitleProperty, value);
        }

        public double Volume
        {
            get => (double)GetValue(VolumeProperty);
            set => SetValue(VolumeProperty, value);
        }

        public ICommand VolumeDraggedCommand
        {
            get => (ICommand)GetValue(VolumeDraggedCommandProperty);
            set => SetValue(VolumeDraggedCommandProperty, value);
        }

        public bool IsPaused
        {
            get => (bool)GetValue(IsPausedProperty);
            set => SetValue(IsPausedProperty, value);
        }

        public ICommand PauseCommand
        {
            get => (ICommand)GetValue(PauseCommandProperty);
            set => SetValue(PauseCommandProperty, value);
        }

        public string WorkoutTitle
        {
            get => (string)GetValue(WorkoutTitleProperty);
            set => SetValue(WorkoutTitleProperty, value);
        }

        public string WorkoutArtist
        {
            get => (string)GetValue(WorkoutArtistProperty);
            set => SetValue(WorkoutArtistProperty, value);
        }

        public bool OverlayUp
        {
            get => (bool)GetValue(OverlayUpProperty);
            set => SetValue(OverlayUpProperty, value);
        }

        public bool UseOnMomentStop
        {
            get => (bool)GetValue(UseOnMomentStopProperty);
            set => SetValue(UseOnMomentStopProperty, value);
        }

        private static void TapEnabledPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tap = (TapOverlay)bindable;
            // InputTransparent is the inverse of TapEnabled: when tapping is disabled, tapButton
            // stops receiving touches and they go to the views behind it.
            if (tap != null)
                tap.tapButton.InputTransparent = !(bool)newValue;
        }

        private static void ExitCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tap = (TapOverlay)bindable;
            if (tap != null)
            {
                // The exit button appears only while a command is bound; a null command hides it
                // but leaves the previous Command assigned to it.
                if (newValue != null)
                {
                    tap.exitButton.IsVisible = true;
                    tap.exitButton.Command = (ICommand)newValue;
                }
                else
                {
                    tap.exitButton.IsVisible = false;
                }
            }
        }

        private static void TitlePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tap = (TapOverlay)bindable;
            if (tap != null)
                tap.titleLabel.Text = (string)newValue;
        }

        private static void SubtitlePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tap = (TapOverlay)bindable;
            if (tap != null)
                tap.subtitleLabel.Text = (string)newValue;
        }

        private static void VolumePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tap = (TapOverlay)bindable;
            if (tap != null)
                tap.volumeSlider.Value = (double)newValue;
        }

        private static void VolumeDraggedCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tap = (TapOverlay)bindable;
            if (tap != null)
            {
                // Assigned as given, null included; the command fires when a slider drag finishes,
                // not on every value change.
                tap.volumeSlider.DragCompletedCommand = (ICommand)newValue;
            }
        }

        private static void IsPausedPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tap = (TapOverlay)bindable;
            // A paused state shows the play icon and a playing state shows the pause icon; the
            // strings are embedded resource names.
            if (tap != null)
                tap.pauseButton.ResourceId = (bool)newValue ? 
                    $"velreza.Images.Playback.PlayButton.svg" : $"velreza.Images.Playback.PauseButton.svg";
        }

        private static void PauseCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tap = (TapOverlay)bindable;
            if (tap != null)
                tap.pauseButton.Command = (ICommand)newValue;
        }

        private static void WorkoutTitlePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tap = (TapOverlay)bindable;
            if (tap != null)
                tap.workoutNameLabel.Text = (string)newValue;
        }

        private static void WorkoutArtistPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tap = (TapOverlay)bindable;
            if (tap != null)
                tap.artistNameLabel.Text = (string)newValue;
        }

        private static void OverlayUpPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tap = (TapOverlay)bindable;
            if (tap != null)
            {
                // One flag drives every overlay element. Example: with OverlayUp false and
                // AlwaysShowPauseButton true, everything is hidden except the pause button,
                // because the pause button line takes AlwaysShowPauseButton || visible.
                bool visible = (bool)newValue;

                tap.topBarGrid.IsVisible = visible;
                tap.volumeLayout.IsVisible = visible;
                tap.overlayBackground.IsVisible = visible;
                tap.workoutNameLabel.IsVisible = visible;
                tap.artistNameLabel.IsVisible = visible;
                tap.pauseButton.IsVisible = tap.AlwaysShowPauseButton || visible;
                tap.useOnMomentStopLayout.IsVisible = visible;
            }
        }

        private void OverlayTapped(object sender, EventArgs e)
        {
            // Each tap flips the state, so taps alternate between showing and hiding the overlay;
            // the new value goes through the bindable property, which runs
            // OverlayUpPropertyChanged and updates the bound source.
            OverlayUp = !OverlayUp;
        }

        private void VolumeSliderChanged(object sender, ValueChangedEventArgs e)
        {
            // Reads the slider's current value rather than the event arguments; both hold the same
            // number here, and this value then goes through Volume to any TwoWay binding.
            Volume = volumeSlider.Value;
        }

        void UseOnMomentStopChanged(object sender, CheckedChangedEventArgs e)
        {
            // e.Value is the checkbox's new checked state, which is sent out through the
            // OneWayToSource binding.
            UseOnMomentStop = e.Value;
        }
    }
}
