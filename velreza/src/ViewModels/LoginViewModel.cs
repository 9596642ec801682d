/*
 * Lets a user sign in with a login and password, re-validating both on every change and enabling
 * the sign-in command only while both pass. Signing in first ensures storage permissions, logs in
 * through the user service and waits for its loading to finish. It then routes to an out-of-date
 * notice, a legacy-device screen or the home screen. Every failure ends on the LoginError screen,
 * with a title and body chosen from the exception type and from which field the returned error
 * object flags. The view model also opens password reset, carrying the login as the email, and
 * toggles the password's visibility icon.
 */
using Galnovik.Services.User;
using velreza.Infrastructure;
using velreza.Utils;
using Prism.Navigation;
using ReactiveUI;
using System;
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
    public class LoginViewModel : TopBarViewModelBase
    {
        private readonly IUserService userService;
        private readonly Galnovik.Services.IPermissionService permissionService;
        private readonly IDeviceVersion deviceVersion;

        /// <summary>
        /// Both streams emit a fresh result each time the matching property changes, and they feed
        /// the sign-in command's enabled state.
        /// </summary>
        public readonly IObservable<bool> isLoginValid;
        public readonly IObservable<bool> isPasswordValid;

        private string login;
        private string password;
        private ImageSource passwordVisibilityIcon;

        private readonly ReactiveCommand<Unit, Unit> signInCommand;
        private readonly IObservable<bool> signInCommandCanExecute;
        private readonly ReactiveCommand<Unit, Unit> forgotPasswordCommand;
        private readonly ReactiveCommand<Unit, Unit> passwordVisibilityCommand;

        /// <summary>
        /// Both icons are built once per instance, and TogglePasswordVisibility swaps between them.
        /// </summary>
        private ImageSource passwordShown = ImageSource.FromFile(LBImage.Get("Login.PasswordVisible.png"));
        private ImageSource passwordHidden = ImageSource.FromFile(LBImage.Get("Login.PasswordNotVisible.png"));
        private bool isPasswordHidden = true;

        public LoginViewModel(
            INavigationService navigationService,
            IUserService userService,
            Galnovik.Services.IPermissionService permissionService,
            IDeviceVersion deviceVersion) : base(navigationService)
        {
            this.userService = userService;
            this.permissionService = permissionService;
            this.deviceVersion = deviceVersion;

            // WhenAnyValue emits the current value right away and then every change, so validity
            // is known before the user types anything.
            this.isLoginValid = this.WhenAnyValue(x => x.Login).Select(Account.ValidateLogin);
            this.isPasswordValid = this.WhenAnyValue(x => x.Password).Select(ValidatePassword);

            // CombineLatest waits until both streams have emitted, then yields both latest
            // results. For example, a valid login with an empty password gives [true, false], All
            // returns false, and the command stays disabled.
            this.signInCommandCanExecute = Observable.CombineLatest(
                isLoginValid,
                isPasswordValid).Select(x => x.All(y => y));
            // Besides this condition, ReactiveCommand also reports itself as unable to execute
            // while SignIn is running, which blocks a second tap until the first attempt finishes.
            this.signInCommand = ReactiveCommand.CreateFromTask(SignIn, this.signInCommandCanExecute);

            this.forgotPasswordCommand = ReactiveCommand.CreateFromTask(ForgotPassword);
            this.passwordVisibilityCommand = ReactiveCommand.Create(TogglePasswordVisibility);

            // The starting icon matches isPasswordHidden, which begins as true.
            this.PasswordVisibilityIcon = passwordHidden;
        }

        public override bool HasBackButton => true;

        public string Login
        {
            get => login;
            set => this.RaiseAndSetIfChanged(ref login, value?.Trim());
        }

        public string Password
        {
            get => password;
            // The password is trimmed as well, so leading or trailing spaces never reach
            // validation or Login.
            set => this.RaiseAndSetIfChanged(ref password, value?.Trim());
        }

        public ImageSource PasswordVisibilityIcon 
        {
            get => passwordVisibilityIcon;
            set => this.RaiseAndSetIfChanged(ref passwordVisibilityIcon, value); 
        }

        public bool IsPasswordHidden
        {
            get => isPasswordHidden;
            set => this.RaiseAndSetIfChanged(ref isPasswordHidden, value);
        }

        public ReactiveCommand<Unit, Unit> SignInCommand => signInCommand;
        public ReactiveCommand<Unit, Unit> ForgotPasswordCommand => forgotPasswordCommand;
        public ReactiveCommand<Unit, Unit> PasswordVisibilityCommand => passwordVisibilityCommand;

        private async Task SignIn()
        {
            try
            {
                // The outer try covers this permission step and also any exception the inner
                // handler rethrows.
                await this.permissionService.EnsureStoragePermissions();

                try
                {
                    // The user's preferences are read below; they are there once the login's loading is done.
                    var loaded = this.userService.DoneLoading.FirstAsync().ToTask();
                    // The DoneLoading task was created before this call, so its subscription is
                    // already in place while Login runs.
                    await this.userService.Account.Login(this.Login, this.Password);
                    await loaded;

                    // The out-of-date check takes priority, so an outdated app never reaches the
                    // legacy-device or home screens.
                    if (await AppVersion.IsAppOutOfDate())
                    {
                        await AppVersion.DisplayOutOfDate();
                    } 
                    else if (deviceVersion.IsLegacyDevice() && !userService.Preferences.GetPromptShown(PromptsShown.LegacyDeviceDetected))
                    {
                        // The legacy-device screen appears only while the preferences do not yet
                        // record that prompt as shown.
                        await this.NavigateAsync("LegacyDeviceDetected");
                    }
                    else
                    {
                        // The transition is animated on iOS only.
                        await this.NavigateAsync(
                            "Home",
                            animated: Device.RuntimePlatform == Device.iOS);
                    }
                }
                catch(HttpRequestException noInternetException)
                {
                    // Network failures are caught before the general handler, and the exception's
                    // own message becomes the error body.
                    await this.NavigateAsync(
                       "LoginError",
                       new NavigationParameters
                       {
                           { "errorTitle", "No Internet" },
                           { "errorBody", $"{noInternetException.Message}" }
                       });

                    return;
                }
                catch (Exception exception)
                {
                    // A LoginException is accepted either directly or one level deep as an
                    // InnerException. Anything else is rethrown to the outer catch, which shows
                    // "Could Not Log In".
                    LoginException loginException;
                    if (exception is LoginException)
                        loginException = exception as LoginException;
                    else if (exception.InnerException is LoginException)
                        loginException = exception.InnerException as LoginException;
                    else throw exception;

                    // The email error is checked first, so when both fields are set the user sees
                    // "Profile Not Found".
                    if (loginException.Error.error.email != null)
                    {
                        await this.NavigateAsync(
                            "LoginError",
                            new NavigationParameters
                            {
                            { "errorTitle", "Profile Not Found" },
                            { "errorBody", $"There is no profile associated with {this.Login}. Please check you entered your email correctly or create a new profile." }
                            });
                        return;
                    }

                    if (loginException.Error.error.password != null)
                    {
                        await this.NavigateAsync(
                            "LoginError",
                            new NavigationParameters
                            {
                            { "errorTitle", "Invalid Password" },
                            { "errorBody", "Please try again or reset your password." }
                            });
                        return;
                    }

                    // This fallback is used when the error object flags neither the email nor the
                    // password.
                    await this.NavigateAsync(
                        "LoginError",
                        new NavigationParameters
                        {
                            { "errorTitle", "Error Logging In" },
                            { "errorBody", $"Invalid email or password." }
                        });
                 }
            }
            catch (Exception e)
            {
                // The error is logged before navigating, and its message is shown as the body.
                Serilog.Log.Error(e, e.Message);
                await this.NavigateAsync(
                    "LoginError",
                    new NavigationParameters
                    {
                        { "errorTitle", "Could Not Log In" },
                        { "errorBody", $"{e.Message}" }
                    });
            }
        }

        private async Task ForgotPassword()
        {
            var navigationParameter = new NavigationParameters();
            // The email is passed on only when a non-blank login was entered, so the reset screen
            // gets no "Email" parameter otherwise.
            if (!string.IsNullOrWhiteSpace(this.login))
            {
                navigationParameter.Add("Email", this.login);
            }

            await this.NavigateAsync(
                "ResetPassword",
                navigationParameter);
        }

        /// <summary>
        /// Only null or empty fails. Because the setter trims, a password of "   " is stored as ""
        /// and fails.
        /// </summary>
        public static bool ValidatePassword(string password)
        {
            return !string.IsNullOrEmpty(password);
        }

        private void TogglePasswordVisibility()
        {
            // The flag is flipped first, so the next line picks the icon from the new state.
            this.IsPasswordHidden = !this.IsPasswordHidden;
            this.PasswordVisibilityIcon = this.IsPasswordHidden ? this.passwordHidden : this.passwordShown;
        }
    }
}
