/*
 * Sends a password reset email to the entered address and reports progress through SendText.
 * Sending is allowed only while the address passes Account.ValidateLogin and the text is not
 * "Sent!". Editing the email after a success restores "Send Email", which allows another send. A
 * failure is detected by listening to the static ApiClientBase.HttpError event only while the
 * request is awaited.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using velreza.Infrastructure;
using Galnovik.Api.Client;
using Galnovik.Services.User;
using Prism.Mvvm;
using Prism.Navigation;
using ReactiveUI;
using Xamarin.Forms;

namespace velreza.ViewModels
{
    public class ResetPasswordViewModel : GalnovikViewModelBase, INavigationAware
    {
        private readonly IUserService userService;

        private string email;
        public readonly IObservable<bool> emailValid;
        private bool failed;
        private string sendText = "Send Email";

        public ResetPasswordViewModel(INavigationService navigationService, IUserService userService) : base(navigationService)
        {
            this.userService = userService;

            // Keying on the text as well as the email disables the command right after a success,
            // so one address can't be sent twice without an edit.
            emailValid = this.WhenAnyValue(x => x.Email, x => x.SendText, (em, st) => Account.ValidateLogin(em) &&
                                                                                      st != "Sent!");

            // Any change to Email after a successful send turns "Sent!" back into "Send Email",
            // which re-enables SendCommand.
            this.WhenAnyValue(x => x.Email)
                .Subscribe(em =>
            {
                if (SendText == "Sent!")
                {
                    SendText = "Send Email";
                }
            });

            SendCommand = ReactiveCommand.CreateFromTask(Send, emailValid);
        }

        public string Email
        {
            get { return email; }
            // The value is stored trimmed, so surrounding spaces affect neither validation nor the
            // request.
            set { this.RaiseAndSetIfChanged(ref email, value.Trim()); }
        }

        public string SendText
        {
            get
            {
                return sendText;
            }
            set { this.RaiseAndSetIfChanged(ref sendText, value); }
        }

        public ReactiveCommand<Unit, Unit> SendCommand { get; private set; }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // Resetting on arrival keeps a "Sent!" from an earlier visit from leaving the command
            // disabled.
            SendText = "Send Email";

            // A non-string "Email" parameter becomes null through the as cast.
            if (parameters.ContainsKey("Email"))
                Email = parameters["Email"] as string;
        }

        private async Task Send()
        {
            SendText = "Sending...";
            // failed must be cleared before each attempt because FailCheck only ever sets it to
            // true.
            failed = false;

            // The event is static, so any HttpError raised while the request is pending marks this
            // attempt as failed.
            ApiClientBase.HttpError += FailCheck;

            await userService.Account.ResetPassword(Email);

            ApiClientBase.HttpError -= FailCheck;

            // FailCheck sets failed before its first await, so an error raised during the request
            // is already visible here.
            if (failed)
            {
                SendText = "Try Again";
            }
            else
            {
                SendText = "Sent!";
            }
        }

        /// <summary>
        /// Every HttpError is reported as a connectivity problem, and the alert is marshalled onto
        /// the main thread.
        /// </summary>
        private async void FailCheck(object sender, Exception ex)
        {
            failed = true;

            await Device.InvokeOnMainThreadAsync(async () =>
            {
                await Application.Current.MainPage.DisplayAlert("No Internet", "There was an issue with your internet connection. Please check you are connected to Wi-Fi or cellular data.", "OK");
            });
        }
    }
}
