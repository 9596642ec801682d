/*
 * Implements a Grid-based button that hands a bound ReactiveCommand to an inner button and
 * reflects the command's state in the visuals. CanExecute sets the pill and text to half opacity
 * and disables the inner button when false, while IsExecuting shows a spinner that a timer
 * rotates. Text, font family and font size are copied straight onto the inner label whenever they
 * change. Assigning a new command first disposes the previous subscriptions and stops the timer,
 * then subscribes to the new command. Timer ticks compute the angle off the UI thread and pass
 * only the rotation assignment to the main thread.
 */
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Xamarin.Forms;

namespace velreza.Controls
{
    public partial class LBButton : Grid
    {
        public static BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ReactiveCommand<Unit, Unit>), typeof(LBButton), null, BindingMode.OneWay, propertyChanged: CommandPropertyChanged);
        public static BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(LBButton), string.Empty, BindingMode.OneWay, propertyChanged: TextPropertyChanged);
        public static BindableProperty FontProperty = BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(LBButton), string.Empty, BindingMode.OneWay, propertyChanged: FontPropertyChanged);
        public static BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(LBButton), 0.0, BindingMode.OneWay, propertyChanged: FontSizePropertyChanged);

        private const int AnimationFPS = 30; 
        /// <summary>
        /// Spinner speed in degrees per second at full step; divided by AnimationFPS it gives the
        /// per-tick step.
        /// </summary>
        private const double SpinnerSpeed = 500;
        private double spinnerAngle = 0.0;
        private double spinnerStep = 0.0;
        private readonly System.Timers.Timer animationTimer;
        /// <summary>
        /// Holds both command subscriptions so a command swap can release them together; null while
        /// no command is attached.
        /// </summary>
        private CompositeDisposable commandSubscriptions;

        public LBButton()
        {
            InitializeComponent();

            // Interval is 1000 / 30 ≈ 33.3 ms. The timer starts disabled and runs only while the
            // command reports it is executing.
            animationTimer = new System.Timers.Timer(1000.0 / AnimationFPS) { Enabled = false };
            animationTimer.Elapsed += AnimationUpdate;
        }

        ~LBButton()
        {
            animationTimer.Elapsed -= AnimationUpdate;
        }

        public ReactiveCommand<Unit, Unit> Command
        {
            get { return (ReactiveCommand<Unit, Unit>)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public string FontFamily
        {
            get { return (string)GetValue(FontProperty); }
            set { SetValue(FontProperty, value); }
        }

        public double FontSize
        {
            get { return (double)GetValue(FontSizeProperty); }
            set { SetValue(FontSizeProperty, value); }
        }

        private static void CommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var buttonControl = (LBButton)bindable;
            var newCommand = (ReactiveCommand<Unit, Unit>)newValue;

            // Tearing down the old subscriptions keeps a replaced command from still toggling this
            // control's opacity, enabled state or spinner.
            if (buttonControl.commandSubscriptions != null)
            {
                buttonControl.commandSubscriptions.Dispose();
                buttonControl.commandSubscriptions = null;
                buttonControl.StopAnimating();
            }

            // A null new command leaves the control with no subscriptions, and the inner button's
            // Command is assigned only when the new command is non-null.
            if (buttonControl != null && newCommand != null)
            {
                buttonControl.button.Command = newCommand;

                var canExecuteSubscription = newCommand.CanExecute.Subscribe(canExecute =>
                {
                    // Disabled state is shown as 0.5 opacity on both the pill and the label, with
                    // 1.0 when the command can execute.
                    buttonControl.pill.Opacity = canExecute ? 1.0 : 0.5;
                    buttonControl.buttonText.Opacity = canExecute ? 1.0 : 0.5;
                    buttonControl.button.IsEnabled = canExecute;
                });

                var isExecutingSubscription = newCommand.IsExecuting.Subscribe(isExecuting =>
                {
                    buttonControl.spinner.IsVisible = isExecuting;
                    buttonControl.spinnerCircle.IsVisible = isExecuting;

                    if (isExecuting) buttonControl.StartAnimating();
                    else buttonControl.StopAnimating();
                });

                // Stored so the next CommandPropertyChanged call can dispose both subscriptions
                // with a single call.
                buttonControl.commandSubscriptions = new CompositeDisposable(canExecuteSubscription, isExecutingSubscription);
            }
        }

        private static void TextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var buttonControl = (LBButton)bindable;
            var newText = (string)newValue;

            if (buttonControl != null)
            {
                buttonControl.buttonText.Text = newText;
            }
        }

        private static void FontPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var buttonControl = (LBButton)bindable;
            var newFont = (string)newValue;

            if (buttonControl != null)
            {
                buttonControl.buttonText.FontFamily = newFont;
            }
        }

        private static void FontSizePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var buttonControl = (LBButton)bindable;
            var newFontSize = (double)newValue;

            if (buttonControl != null)
            {
                buttonControl.buttonText.FontSize = newFontSize;
            }
        }

        private void StartAnimating() 
        {
            // The step is recomputed on every start: 500 / 30 ≈ 16.67 degrees per tick.
            spinnerStep = SpinnerSpeed / AnimationFPS;
            animationTimer.Start();
        }

        private void StopAnimating() 
        {
            animationTimer.Stop();
        }

        private void AnimationUpdate(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The multiplier 0.25·sin(…)+0.75 stays between 0.5 and 1.0, so each tick advances
            // between about 8.33 and 16.67 degrees, varying with the current angle. At angle 0,
            // sin(1.5) ≈ 0.997, which gives a step of about 16.65.
            spinnerAngle += spinnerStep * (0.25 * Math.Sin((2.0 * Math.PI * (spinnerAngle / 360.0)) + 1.5) + 0.75);

            if (spinnerAngle > 360.0)
            {
                // Subtracting 360 instead of resetting to zero keeps the overshoot, so the
                // rotation continues without a jump.
                spinnerAngle -= 360.0;
            }

            // Elapsed fires on a thread-pool thread, so the view's Rotation is set through the
            // main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                spinner.Rotation = spinnerAngle;
            });
        }
    }
}
