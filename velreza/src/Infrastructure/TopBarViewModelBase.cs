/*
 * Base view model that describes the top bar of a page. Subclasses override the title, subtitle
 * and button flags, which default to empty or hidden. SettingsCommand and SkipCommand are created
 * here. ExitCommand is not assigned in this class.
 */
using System.Reactive;
using System.Threading.Tasks;
using Prism.Navigation;
using ReactiveUI;
using Xamarin.Essentials;

namespace velreza.Infrastructure
{
    public class TopBarViewModelBase : GalnovikViewModelBase
    {
        /// <summary>
        /// Display pixels divided by density give device-independent units, and the height is then
        /// scaled by a fixed factor. Static initialisers run once, so these values are not
        /// recalculated later, for example after the screen rotates.
        /// </summary>
        public static double PageHeight = DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density * 0.8911111354827881;
        public static double PageWidth = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;

        public virtual string Title => string.Empty;
        public virtual string Subtitle => string.Empty;

        public virtual bool HasBackButton => false;
        public virtual bool HasExitWorkoutButton => false;
        public virtual bool HasSkipButton => false;
        public virtual bool HasCenterLogo => false;

        public ReactiveCommand<Unit, Unit> ExitCommand { get; set; }
        public ReactiveCommand<Unit, Unit> SettingsCommand { get; set; }
        public ReactiveCommand<Unit, Unit> SkipCommand { get; set; }

        protected TopBarViewModelBase(INavigationService navigationService) : base(navigationService)
        {
            SettingsCommand = ReactiveCommand.CreateFromTask(SettingsHit);
            SkipCommand = ReactiveCommand.CreateFromTask(SkipHit);
        }

        protected virtual async Task SettingsHit()
        {
            if (!AttemptNavigation()) return;

            await NavigateAsync("Preferences");
        }

        /// <summary>
        /// By default, skipping does nothing and completes at once; subclasses override this to act
        /// on skip.
        /// </summary>
        protected virtual Task SkipHit()
        {
            return Task.CompletedTask;
        }
    }
}
