/*
 * Shows a notice that a legacy device was detected and lets the user turn it off. OK records the
 * prompt as shown when the box is ticked, then navigates to Home.
 */
using System.Reactive;
using System.Threading.Tasks;
using Galnovik.Services.User;
using Galnovik.Services.User.ServerResponses;
using Prism.Navigation;
using ReactiveUI;

namespace velreza.ViewModels
{
    public class LegacyDeviceDetectedViewModel : Infrastructure.GalnovikViewModelBase
    {
        private readonly IUserService userService;
        private bool disableLegacyPoppup; 

        public LegacyDeviceDetectedViewModel(INavigationService navigationService, IUserService userService) : base(navigationService)
        {
            this.userService = userService;
            OkCommand = ReactiveCommand.CreateFromTask(Continue);
        }

        public bool DisableLegacyPoppup
        {
            get => disableLegacyPoppup;
            set => this.RaiseAndSetIfChanged(ref disableLegacyPoppup, value);
        }

        public ReactiveCommand<Unit, Unit> OkCommand { get; private set; }

        /// <summary>
        /// The prompt is recorded only when DisableLegacyPoppup is true; navigation to Home happens
        /// either way.
        /// </summary>
        private Task Continue()
        {
            if(DisableLegacyPoppup)
                userService.Preferences.SetPromptShown("LegacyDeviceDetected");

            return NavigateAsync("Home",null, false);
        }
    }
}
