/*
 * Collects the fields of a new account, checks them as the user types, and on submit sends a
 * sign-up request before moving on to the next onboarding page. Each editable property feeds a
 * validation stream, and the sign-up command is enabled only while all five streams report true.
 * Submitting asks for storage permission, sends the request, waits for the user service to finish
 * loading, then checks the app version and picks the next page. Every sign-up failure is turned
 * into a title and a message for the LoginError page, matched to the field the server rejected.
 */
using Prism.AppModel;
using Prism.Ioc;
using Prism.Navigation;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using ReactiveUI;

using Galnovik.Services;
using System.IO;
using velreza.Views;
using System.Reactive.Disposables;
using Galnovik.Services.User;
using Galnovik.Services.User.Authentication;
using Sharpnado.MaterialFrame;
using velreza.Infrastructure;
using velreza.Services;
using velreza.Utils;

namespace velreza.ViewModels
{
    public class SignUpViewModel : TopBarViewModelBase
    {
        private readonly IUserService userService;
        private readonly IPermissionService permissionService;
        private readonly IDeviceVersion deviceVersion;

        public SignUpViewModel(INavigationService navigationService,
                                IUserService userService,
                                IPermissionService permissionService,
                                IDeviceVersion deviceVersion) : base(navigationService)
        {
            this.userService = userService;
            this.permissionService = permissionService;
            this.deviceVersion = deviceVersion;

            // WhenAnyValue emits the current value as soon as it is subscribed and again on each
            // change, so every validator reruns on each keystroke. Email is checked by the shared
            // login rule, not by a local method.
            isFirstNameValid = this.WhenAnyValue(x => x.FirstName).Select(ValidateFirstName);
            isLastNameValid = this.WhenAnyValue(x => x.LastName).Select(ValidateLastName);
            isUsernameValid = this.WhenAnyValue(x => x.Username).Select(ValidateUsername);
            isEmailValid = this.WhenAnyValue(x => x.Email).Select(Account.ValidateLogin);
            isPasswordValid = this.WhenAnyValue(x => x.Password).Select(ValidatePassword);

            // CombineLatest emits only after each of the five streams has produced a value, then
            // passes on the latest value of each. All(y => y) is true only when every field
            // passes. Every field starts null, so the command starts disabled.
            signInCommandCanExecute = Observable.CombineLatest(
                new[]
                {
                    isFirstNameValid,
                    isLastNameValid,
                    isUsernameValid,
                    isEmailValid,
                    isPasswordValid,
                }).Select(x => x.All(y => y));

            // The command runs SignUp only while the combined stream is true. ReactiveCommand also
            // disables itself while a run is in progress, so repeated taps do not send a second
            // request.
            signInCommand = ReactiveCommand.CreateFromTask(SignUp, signInCommandCanExecute);

            PasswordVisibilityCommand = ReactiveCommand.Create(TogglePasswordVisibility);
            // Starts on the hidden icon to match isPasswordHidden, which starts as true.
            PasswordVisibilityIcon = passwordHidden;
        }

        public override bool HasBackButton => true;

        private string firstName = null;
        private string lastName = null;
        private string username = null;
        private string email = null;
        private string password = null;
        private bool acceptsMarketing = true;
        /// <summary>
        /// Field initializers run before the constructor body, so both icons exist when the
        /// constructor sets PasswordVisibilityIcon.
        /// </summary>
        private ImageSource passwordShown = ImageSource.FromFile(LBImage.Get("Login.PasswordVisible.png"));
        private ImageSource passwordHidden = ImageSource.FromFile(LBImage.Get("Login.PasswordNotVisible.png"));

        public string FirstName
        {
            get => firstName;
            set => this.RaiseAndSetIfChanged(ref firstName, value);
        }

        public string LastName
        {
            get => lastName;
            set => this.RaiseAndSetIfChanged(ref lastName, value);
        }

        public string Username
        {
            get => username;
            set => this.RaiseAndSetIfChanged(ref username, value);
        }

        public string Email
        {
            get => email;
            set => this.RaiseAndSetIfChanged(ref email, value?.Trim());
        }

        public string Password
        {
            get => password;
            // Because of the trim, a password of only spaces becomes "" and fails
            // ValidatePassword.
            set => this.RaiseAndSetIfChanged(ref password, value?.Trim());
        }

        public bool AcceptsMarketing
        {
            get => acceptsMarketing;
            set => this.RaiseAndSetIfChanged(ref acceptsMarketing, value);
        }

        private ImageSource passwordVisibilityIcon;
        public ImageSource PasswordVisibilityIcon
        {
            get => passwordVisibilityIcon;
            set => this.RaiseAndSetIfChanged(ref passwordVisibilityIcon, value);
        }

        private bool isPasswordHidden = true;
        public bool IsPasswordHidden
        {
            get => isPasswordHidden;
            set => this.RaiseAndSetIfChanged(ref isPasswordHidden, value);
        }

        public readonly IObservable<bool> isFirstNameValid;
        public readonly IObservable<bool> isLastNameValid;
        public readonly IObservable<bool> isUsernameValid;
        public readonly IObservable<bool> isEmailValid;
        public readonly IObservable<bool> isPasswordValid;

        public ReactiveCommand<Unit, Unit> PasswordVisibilityCommand { get; private set; }

        private readonly ReactiveCommand<Unit, Unit> signInCommand;
        private readonly IObservable<bool> signInCommandCanExecute;
        public ReactiveCommand<Unit, Unit> SignInCommand { get => signInCommand; }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
        }

        /// <summary>
        /// Builds the request from the current property values, so it sends whatever is shown when
        /// the command runs. Any exception the inner handlers do not deal with reaches the outer
        /// catch and is shown as a generic failure.
        /// </summary>
        private async Task SignUp()
        {
            try
            {
                var request = new SignupRequest
                {
                    email = Email,
                    displayName = Username,
                    password = Password,
                    firstName = FirstName,
                    lastName = LastName,
                    acceptsMarketing = AcceptsMarketing,
                };

                // Runs before the network call. If this throws, no request is sent and the outer
                // catch shows the error.
                await permissionService.EnsureStoragePermissions();

                try
                {
                    // The user's preferences are read below; they are there once the login's loading is done.
                    var loaded = userService.DoneLoading.FirstAsync().ToTask();
                    await userService.Account.SignUp(request);
                    await loaded;

                    // Set only after the account exists and loading is done, so the rest of the
                    // app sees it only after a successful sign-up.
                    userService.JustSignedUp = true;

                    // When the app is out of date, the out-of-date notice is shown and no further
                    // page is opened.
                    if (await AppVersion.IsAppOutOfDate())
                    {
                        await AppVersion.DisplayOutOfDate();
                        return;
                    }

                    // On a legacy device whose prompt has not yet been shown, the user goes to the
                    // legacy-device page. Every other case goes to the location questionnaire, and
                    // only there does the last argument depend on the platform being iOS.
                    if (deviceVersion.IsLegacyDevice() && !userService.Preferences.GetPromptShown("LegacyDeviceDetected"))
                        await NavigateAsync("LegacyDeviceDetected", null, false, 5000, false, false, false);
                    else 
                        await NavigateAsync("Questionnaire_Location", null, false, 5000, false, false, Device.RuntimePlatform == Device.iOS);
                }
                catch (HttpRequestException ex)
                {
                    // This catch comes before the general one so that network failures get their
                    // own title; swapping the two would send them to the general handler.
                    var parms = new NavigationParameters();
                    parms.Add("errorTitle", "No Internet");
                    parms.Add("errorBody", ex.Message);
                    await NavigateAsync("LoginError", parms, false, 5000);
                    return;
                }
                catch (Exception ex)
                {
                    // Accepts a SignupException thrown directly or wrapped one level deep. Any
                    // other exception is rethrown, and the outer catch shows its message.
                    SignupException exrepsonse;

                    if (ex is SignupException)
                        exrepsonse = (ex as SignupException);
                    else if (ex.InnerException is SignupException)
                        exrepsonse = (ex.InnerException as SignupException);
                    else
                        throw ex;

                    // Fields are checked in a fixed order: password, then display name, then
                    // email. If the server rejects several fields, only the first one in that
                    // order is reported.
                    if (exrepsonse.Error.error.password != null)
                    {
                        var parms = new NavigationParameters();
                        parms.Add("errorTitle", "Password Too Simple");
                        parms.Add("errorBody", "• Must be at least 8 characters in length\n• Must contain at least 3 of the following 4 types of characters:\n\nLower case letters (a-z)\nUpper case letters (A-Z)\nNumbers (0-9)\nSpecial Characters (!@#$%^&*)");
                        await NavigateAsync("LoginError", parms, false, 5000);
                        return;
                    }

                    if (exrepsonse.Error.error.displayName != null)
                    {
                        // Only this exact server text counts as a format problem. Any other
                        // display-name error is shown as the name already being taken.
                        if (exrepsonse.Error.error.displayName == "Display name is invalid")
                        {
                            var parms = new NavigationParameters();
                            parms.Add("errorTitle", "Select New Username");
                            parms.Add("errorBody", "Usernames can be 3-15 characters, containing letters, numbers, periods, dashes and underscores.");
                            await NavigateAsync("LoginError", parms, false, 5000);
                            return;
                        }

                        var parms2 = new NavigationParameters();
                        parms2.Add("errorTitle", "Username Unavailable");
                        parms2.Add("errorBody", $"Sorry! The username {Username} is already claimed by another member. Please try an alternate username.");
                        await NavigateAsync("LoginError", parms2, false, 5000);

                        return;
                    }

                    if (exrepsonse.Error.error.email != null)
                    {
                        // The server's own email message is shown when it says a profile already
                        // exists.
                        if (exrepsonse.Error.error.email.Contains("already a profile"))
                        {
                            var parms = new NavigationParameters();
                            parms.Add("errorTitle", "Email Already In Use");
                            parms.Add("errorBody", $"{exrepsonse.Error.error.email}");
                            await NavigateAsync("LoginError", parms, false, 5000);
                            return;
                        }

                        if (request.email.Contains(" "))
                        {
                            var parms = new NavigationParameters();
                            parms.Add("errorTitle", "Invalid Email");
                            parms.Add("errorBody", $"Unexpected character in email {request.email}, please re-enter it.");
                            await NavigateAsync("LoginError", parms, false, 5000);
                            return;
                        }

                        var parms2 = new NavigationParameters();
                        parms2.Add("errorTitle", "Invalid Email");
                        parms2.Add("errorBody", $"{exrepsonse.Error.error.email}");
                        await NavigateAsync("LoginError", parms2, false, 5000);
                        return;
                    }

                    // Reached when the SignupException names none of the three fields.
                    var parms3 = new NavigationParameters();
                    parms3.Add("errorTitle", "Could Not Sign Up");
                    parms3.Add("errorBody", $"Could not create a new account. Please contact support.");
                    await NavigateAsync("LoginError", parms3, false, 5000);
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the permission request, from rethrown exceptions and from
                // inside the inner handlers, and shows the raw exception message.
                var parms = new NavigationParameters();
                parms.Add("errorTitle", "Could Not Sign Up");
                parms.Add("errorBody", $"{ex.Message}");
                await NavigateAsync("LoginError", parms, false, 5000);
            }
        }

        /// <summary>
        /// Each local validator only rejects null or "". For example, a first name of "  " passes,
        /// while a password of "  " is already "" after the trim.
        /// </summary>
        public static bool ValidatePassword(string password)
        {
            return !string.IsNullOrEmpty(password);
        }

        public static bool ValidateFirstName(string firstName)
        {
            return !string.IsNullOrEmpty(firstName);
        }

        public static bool ValidateLastName(string lastName)
        {
            return !string.IsNullOrEmpty(lastName);
        }

        public static bool ValidateUsername(string username)
        {
            return !string.IsNullOrEmpty(username);
        }

        private void TogglePasswordVisibility()
        {
            // Flips the state first, then picks the icon for the new state, so the icon always
            // matches IsPasswordHidden.
            IsPasswordHidden = !IsPasswordHidden;
            PasswordVisibilityIcon = IsPasswordHidden ? passwordHidden : passwordShown;
        }
    }
}
