/*
 * Backs a support menu whose entries each open an external web page in the system-preferred
 * browser, picked by an integer command parameter. The page gives the top bar a fixed title, a
 * subtitle and a back button. All pages share one set of browser options built in the constructor.
 */
using System.Drawing;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Galnovik.Services.User;
using Galnovik.Services.HeadUnit;
using Plugin.SimpleAudioPlayer;
using Prism.Navigation;
using ReactiveUI;
using Xamarin.Essentials;
using Xamarin.Forms;
using velreza.Views;
using System;
using Galnovik.XamarinForms.Behaviors;
using Galnovik.Services;
using Galnovik.Services.Content;
using System.Diagnostics.CodeAnalysis;
using velreza;
using velreza.Infrastructure;
using velreza.Utils;
using velreza.Services;
using Galnovik.Services.Gameplay;

namespace velreza.ViewModels
{
    public class SupportMenuViewModel : TopBarViewModelBase, INavigationAware
    {
        private readonly BrowserLaunchOptions browserOptions;

        public SupportMenuViewModel(INavigationService _navigation) : base(_navigation)
        {
            // The options are built once and reused for every link. The colour arguments are red,
            // green and blue values between 0 and 1.
            this.browserOptions = new BrowserLaunchOptions
            {
                LaunchMode = BrowserLaunchMode.SystemPreferred,
                TitleMode = BrowserTitleMode.Show,
                PreferredToolbarColor = new Xamarin.Forms.Color(0.173, 0.173, 0.173),
                PreferredControlColor = new Xamarin.Forms.Color(0.0051, 0.8586, 0.1364),
            };

            // The int parameter is the menu entry number that the view binds to each item.
            LinkCommand = ReactiveCommand.CreateFromTask<int>(OpenLink);
        }

        public override string Title => "SETTINGS";
        public override string Subtitle => "Support";
        public override bool HasBackButton => true;

        public ReactiveCommand<int, Unit> LinkCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> FeedbackCommand { get; private set; }

        private async Task OpenLink(int num)
        {
            // Entries 1 to 5 each map to one fixed page. ConfigureAwait(false) is harmless here
            // because nothing after the await touches the UI.
            switch (num)
            {
                case 1:
                    await Browser.OpenAsync("https://support.vendor.example/hc/en-us/sections/360013024231-Setting-up-Your-Device", browserOptions).ConfigureAwait(false);
                    break;
                case 2:
                    await Browser.OpenAsync("https://support.vendor.example/hc/en-us/sections/360013024551-Preparing-for-Your-First-Workout", browserOptions).ConfigureAwait(false);
                    break;
                case 3:
                    await Browser.OpenAsync("https://support.vendor.example/hc/en-us/articles/360058916552-Caring-for-Your-Device", browserOptions).ConfigureAwait(false);
                    break;
                case 4:
                    await Browser.OpenAsync("https://shop.vendor.example/collections/accessories", browserOptions).ConfigureAwait(false);
                    break;
                case 5:
                    await Browser.OpenAsync("https://support.vendor.example/hc/en-us/requests/new", browserOptions).ConfigureAwait(false);
                    break;
                // Any other number does nothing and opens no page.
                default:
                    break;
            }

        }
    }
}
