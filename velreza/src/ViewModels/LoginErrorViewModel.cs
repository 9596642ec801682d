/*
 * Shows a login error whose title and body arrive URL-encoded in the navigation parameters.
 */
using Prism.Navigation;
using ReactiveUI;
using System.Net;
using Xamarin.Essentials;

namespace velreza.ViewModels
{
    public class LoginErrorViewModel : Infrastructure.GalnovikViewModelBase, INavigationAware
    {
        private string errorTitle = string.Empty;
        private string errorBody = string.Empty;

        public LoginErrorViewModel(INavigationService _navigation) : base(_navigation)
        {
        }

        public string ErrorTitle
        {
            get => this.errorTitle;
            // A null title becomes "Error" and a null body an empty string, so neither property
            // holds null.
            set => this.RaiseAndSetIfChanged(ref this.errorTitle, value ?? "Error");
        }

        public string ErrorBody
        {
            get => this.errorBody;
            set => this.RaiseAndSetIfChanged(ref this.errorBody, value ?? string.Empty);
        }

        /// <summary>
        /// Values are URL-decoded, so "Sign%20in+failed" reads "Sign in failed". A value that is
        /// not a string becomes null through the as cast and ends up as the setter's default.
        /// </summary>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            this.ErrorTitle = WebUtility.UrlDecode(parameters["errorTitle"] as string);
            this.ErrorBody = WebUtility.UrlDecode(parameters["errorBody"] as string);
        }
    }
}
