/*
 * Guides the user onto WiFi. One command opens the device's WiFi settings through the permission
 * service. The other reads Xamarin.Essentials connectivity and shows an alert, navigating back
 * only when a connection is found. Every back navigation from this page carries a
 * skipInternetCheck flag.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using velreza.Infrastructure;
using velreza.Views;
using Galnovik.Services;
using Plugin.SimpleAudioPlayer;
using Prism.Navigation;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace velreza.ViewModels
{
    public class ChooseNetworkViewModel : TopBarViewModelBase
    {
        private readonly IPermissionService permissionService;

        public ChooseNetworkViewModel(INavigationService navigationService, IPermissionService permissionService) : base(navigationService)
        {
            this.permissionService = permissionService;
            OpenSettingsCommand = ReactiveCommand.Create(OpenSettings);
            TestCommand = ReactiveCommand.CreateFromTask(TestConnection);
        }


        public override bool HasBackButton => true;

        public ReactiveCommand<Unit, Unit> OpenSettingsCommand { get; }
        public ReactiveCommand<Unit, Unit> TestCommand { get; }

        private void OpenSettings()
        {
            permissionService.LinkToWifi();
        }

        private async Task TestConnection()
        {
            // Local access (a network without internet) counts as failure here. Any other value,
            // including Unknown, takes the success branch.
            if(Connectivity.NetworkAccess == NetworkAccess.None || Connectivity.NetworkAccess == NetworkAccess.Local)
            {
                await Application.Current.MainPage.DisplayAlert(string.Empty, "We still don't detect WiFi.", "OK");
            }
            else
            {
                await Application.Current.MainPage.DisplayAlert(string.Empty, "Connection found!", "OK");
                // The success alert is awaited first, so navigation happens only after the user
                // dismisses it.
                await GoBack();
            }
        }

        /// <summary>
        /// The caller's parameters are discarded. A new set holding only skipInternetCheck = true
        /// is always passed to the base navigation.
        /// </summary>
        public override Task GoBack(INavigationParameters aNavigationParams = null)
        {
            var navParams = new NavigationParameters();
            navParams.Add("skipInternetCheck", true);
            return base.GoBack(navParams);
        }
    }
}
