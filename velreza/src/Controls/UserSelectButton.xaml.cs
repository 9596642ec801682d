using System;
using System.Timers;
using System.Windows.Input;

using Galnovik.Services.User.Authentication;
using velreza.ViewModels;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserSelectButton : Grid
    {
        // Animation Settings
        const int AnimationFPS = 30;

        /// <summary>
        /// Rotation in degrees per tick at full speed, so 500 / 30 gives about 16.67 degrees every
        /// frame.
        /// </summary>
        const double SpinnerSpeed = 500;
        /// <summary>
        /// Current spinner rotation in degrees; it is only changed on the timer's thread and kept
        /// between 0 and 360.
        /// </summary>
        double spinnerAngle;
        double spinnerStep;

        // Components
        Timer animationTimer;

        /// <summary>
        /// InitializeComponent must run first because every property-changed handler writes to the
        /// named child elements it creates.
        /// </summary>
        public UserSelectButton()
        {
            InitializeComponent();

            spinnerStep = SpinnerSpeed / AnimationFPS;
        }

        // Bindable Properties
        public static BindableProperty ClickedProperty = BindableProperty.Create(
            nameof(Clicked),
            typeof(EventHandler),
            typeof(UserSelectButton),
            default(EventHandler),
            BindingMode.OneWay,
            propertyChanged: ClickedPropertyChanged);
        /// <summary>
        /// Setting this adds the delegate to the inner button's Clicked event; a later value is
        /// added as well rather than replacing the earlier one.
        /// </summary>
        public EventHandler Clicked { get => (EventHandler)GetValue(ClickedProperty); set => SetValue(ClickedProperty, value); }

        public static BindableProperty UserProperty = BindableProperty.Create(
            nameof(User),
            typeof(Galnovik.Services.User.Authentication.UserAccount),
            typeof(UserSelectButton),
            default(UserAccount),
            BindingMode.OneWay,
            propertyChanged: UserPropertyChanged);
        /// <summary>
        /// The account object is passed as the command parameter to both the inner button and the
        /// remove button, so bound commands receive the account they act on.
        /// </summary>
        public Galnovik.Services.User.Authentication.UserAccount User { get => (UserAccount)GetValue(UserProperty); set => SetValue(UserProperty, value); }

        public static BindableProperty CommandProperty = BindableProperty.Create(
            nameof(Command),
            typeof(ICommand),
            typeof(UserSelectButton),
            default(ICommand),
            BindingMode.OneWay,
            propertyChanged: CommandPropertyChanged);
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

        public static BindableProperty IsEnabledProperty = BindableProperty.Create(
            nameof(IsEnabled),
            typeof(bool),
            typeof(UserSelectButton),
            true,
            BindingMode.OneWay,
            propertyChanged: IsEnabledPropertyChanged);
        /// <summary>
        /// Declared on this class, so this IsEnabled only enables or disables the inner button, not
        /// the whole grid.
        /// </summary>
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }

        public static BindableProperty ManagingProperty = BindableProperty.Create(
            nameof(Managing),
            typeof(bool),
            typeof(UserSelectButton),
            null,
            BindingMode.OneWay,
            propertyChanged: ManagingPropertyChanged);
        /// <summary>
        /// In managing mode, ordinary accounts show their remove button, while the add-profile
        /// entry is hidden.
        /// </summary>
        public bool Managing { get => (bool)GetValue(ManagingProperty); set => SetValue(ManagingProperty, value); }

        public static BindableProperty RemoveCommandProperty = BindableProperty.Create(
            nameof(RemoveCommand),
            typeof(ICommand),
            typeof(UserSelectButton),
            default(ICommand),
            BindingMode.OneWay,
            propertyChanged: RemoveCommandPropertyChanged);
        public ICommand RemoveCommand { get => (ICommand)GetValue(RemoveCommandProperty); set => SetValue(RemoveCommandProperty, value); }

        // Bindable Property Changed Methods
        static void ClickedPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            UserSelectButton userSelectButton = bindable as UserSelectButton;
            EventHandler e = newValue as EventHandler;

            // A null handler is ignored, so clearing the property does not detach a previously
            // added handler.
            if (userSelectButton != null && e != null)
                userSelectButton.userSelectButton.Clicked += e;
        }
        static void UserPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            UserSelectButton userSelectButton = bindable as UserSelectButton;
            Galnovik.Services.User.Authentication.UserAccount account = newValue as Galnovik.Services.User.Authentication.UserAccount;

            if (userSelectButton != null)
            {
                // The add-profile placeholder supplies its own image source; real accounts use
                // their ProfileImage, and a null account clears both the image and the name.
                if (account is UserSelectViewModel.AddProfile)
                    userSelectButton.userSelectButton.Source = ((UserSelectViewModel.AddProfile)account).Source;
                else
                    userSelectButton.userSelectButton.Source = account?.ProfileImage;

                userSelectButton.userSelectButton.CommandParameter = account;
                userSelectButton.xButton.CommandParameter = account;
                userSelectButton.nameLabel.Text = account?.DisplayName;
            }
        }
        static void CommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            UserSelectButton userSelectButton = bindable as UserSelectButton;
            ICommand command = newValue as ICommand;

            if (userSelectButton != null)
                userSelectButton.userSelectButton.Command = command;
        }
        static void IsEnabledPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            UserSelectButton userSelectButton = bindable as UserSelectButton;
            bool enabled = (bool)newValue;

            if (userSelectButton != null)
                userSelectButton.userSelectButton.IsEnabled = enabled;
        }

        // Size Allocated
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Half the width turns the button into a circle; the cast truncates, so a width of 81
            // gives a radius of 40.
            userSelectButton.CornerRadius = (int)(userSelectButton.Width / 2);
        }

        // Animations
        void AnimateSpinner(object sender, EventArgs e)
        {
            circle.IsVisible = true;
            spinner.IsVisible = true;

            // The dark ring and half opacity mark the button as busy until Stop restores the light
            // ring and full opacity.
            circle.ResourceId = "velreza.Images.UserSelect.DarkRing.svg";
            userSelectButton.Opacity = 0.5f;

            // Removing before adding keeps exactly one subscription to the static event even after
            // repeated taps, so Stop runs once per signal.
            UserSelectViewModel.StopAnimation -= Stop;
            UserSelectViewModel.StopAnimation += Stop;

            // A new timer is created on every tap, so any earlier one is stopped and disposed
            // before the field is overwritten.
            animationTimer?.Stop();
            animationTimer?.Dispose();
            // An interval of 1000 / 30 is about 33.3 ms; the Elapsed handler is attached before
            // Start so that no tick is missed.
            animationTimer = new Timer(1000.0 / AnimationFPS) { Enabled = false };
            animationTimer.Elapsed += AnimationUpdate;
            animationTimer.Start();
        }

        void AnimationUpdate(object sender, ElapsedEventArgs e)
        {
            // The multiplier 0.25 * sin(...) + 0.75 stays between 0.5 and 1.0, so each step ranges
            // from about 8.3 to 16.7 degrees, easing the spin as the angle changes. At angle 0,
            // sin(1.5) is about 0.997, which gives a step of about 16.65.
            spinnerAngle += spinnerStep * ((0.25 * Math.Sin((2 * Math.PI * (spinnerAngle / 360)) + 1.5)) + 0.75);

            // The largest step is under 17 degrees, so subtracting 360 once is enough to bring the
            // angle back into range.
            if (spinnerAngle > 360)
                spinnerAngle -= 360;

            // Elapsed fires on a thread-pool thread, so the rotation must be applied on the UI
            // thread.
            Device.BeginInvokeOnMainThread(() => spinner.Rotation = spinnerAngle);
        }

        /// <summary>
        /// Runs when the view model raises StopAnimation; it expects a timer to exist, so it
        /// follows AnimateSpinner.
        /// </summary>
        public void Stop()
        {
            animationTimer.Stop();
            animationTimer.Dispose();

            circle.IsVisible = false;
            spinner.IsVisible = false;

            circle.ResourceId = "velreza.Images.UserSelect.LightRing.svg";
            userSelectButton.Opacity = 1.0f;

            // Unsubscribing lets the static event release this control until the next tap
            // subscribes again.
            UserSelectViewModel.StopAnimation -= Stop;
        }

        // Additional Bindable Property Changed Methods
        static void ManagingPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            UserSelectButton userSelectButton = bindable as UserSelectButton;

            if (userSelectButton != null)
            {
                // This reads User at the moment Managing changes, so if Managing is set before
                // User, the wrong element is toggled.
                if (userSelectButton.User is UserSelectViewModel.AddProfile)
                    userSelectButton.IsVisible = !(bool)newValue;
                else
                    userSelectButton.xButton.IsVisible = (bool)newValue;
            }
        }
        static void RemoveCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            UserSelectButton userSelectButton = bindable as UserSelectButton;
            ICommand command = newValue as ICommand;

            // Each account's remove button runs this command with the account as its parameter,
            // set in UserPropertyChanged.
            if (userSelectButton != null)
                userSelectButton.xButton.Command = command;
        }
    }
}
