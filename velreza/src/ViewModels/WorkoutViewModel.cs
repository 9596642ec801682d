/*
 * Backs the workout tab. Each command picks a workout mode by setting the shared
 * PlaybackService.gameType and then navigates to the page for that mode. The mode must be set
 * before navigating, because pages such as WorkoutSelect read gameType when they load. TrainerLed,
 * Sparring and BuildAndRestore share the WorkoutSelect page. Thumboxer and Quickplay clear filters
 * and open a track list or grid according to the user's layout preference. Freestyle goes straight
 * to playback only when a head unit is connected.
 */
using Galnovik;
using Galnovik.Api.Client;
using velreza.Infrastructure;
using Galnovik.Services.Content;
using static Galnovik.Services.Content.ContentTypes;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.User;
using Prism.Navigation;
using ReactiveUI;
using System;
using System.Reactive;
using System.Threading.Tasks;
using Xamarin.Forms;
using velreza.Utils;

namespace velreza.ViewModels
{
    public class WorkoutViewModel : BottomBarViewModelBase
    {
        private readonly IBluetoothService headUnitService;
        private readonly IUserService userService;
        public WorkoutViewModel(INavigationService navigationService, IUserService userService, IBluetoothService headUnitService) : base(navigationService, userService)
        {
            this.headUnitService = headUnitService;
            this.userService = userService;

            TrainerLedCommand = ReactiveCommand.CreateFromTask(GoToTrainerLed);
            SparringCommand = ReactiveCommand.CreateFromTask(GoToSparring);
            BuildRestoreCommand = ReactiveCommand.CreateFromTask(GoToBuildAndRestore);
            FreestyleCommand = ReactiveCommand.CreateFromTask(GoToFreestyle);
            ThumboxerCommand = ReactiveCommand.CreateFromTask(GoToThumboxer);
            PunchTracksCommand = ReactiveCommand.CreateFromTask(GoToQuickplay);
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // Drops any selection left from an earlier flow each time the tab is shown.
            ContentSelection.Clear();
        }

        public override string Title => "WORKOUT";
        public override int NavbarTab => 1;

        public override bool HasSettingsCog => true;
        /// <summary>
        /// GO devices get their own freestyle tile; either resource name goes through LBImage.Get
        /// to become a file name.
        /// </summary>
        public ImageSource FreestyleImage => ApiClientBase.DeviceType == Galnovik.Api.Models.Workouts.DeviceType.GO ? LBImage.Get("Workout.FreestyleGOTile.png") : LBImage.Get("Workout.FreestyleTile.png");

        public ReactiveCommand<Unit, Unit> TrainerLedCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> PunchTracksCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> SparringCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> BuildRestoreCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> FreestyleCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> ThumboxerCommand { get; private set; }
        private async Task GoToTrainerLed()
        {
            ContentSelection.Clear();
            PlaybackService.gameType = WorkoutTypes.LedTrainer;
            await NavigateAsync("WorkoutSelect", null, true);
        }

        private async Task GoToBuildAndRestore()
        {
            ContentSelection.Clear();
            PlaybackService.gameType = WorkoutTypes.BuildAndRestore;
            await NavigateAsync("WorkoutSelect", null, true);
        }

        private async Task GoToSparring()
        {
            ContentSelection.Clear();
            PlaybackService.gameType = WorkoutTypes.Sparring;
            await NavigateAsync("WorkoutSelect", null, true);
        }

        private async Task GoToFreestyle()
        {
            PlaybackService.gameType = WorkoutTypes.Freestyle;
            // Without a connected unit, the user is sent to DeviceSelect first, with
            // Playback_Freestyle passed as the route parameter.
            if (headUnitService.EitherConnected)
            {
                await NavigateAsync("Playback_Freestyle");
            }
            else
            {
                var navParams = new NavigationParameters
                {
                    { "route", "Playback_Freestyle" },
                };
                await NavigateAsync("DeviceSelect", navParams, true);
            }
        }

        private async Task GoToThumboxer()
        {
            ContentSelection.Clear();

            // Filters are cleared before entering this mode, so filters set for another mode do
            // not carry over.
            if (PlaybackService.gameType != WorkoutTypes.Thumboxer)
                FilterService.Clear();

            PlaybackService.gameType = WorkoutTypes.Thumboxer;
            FilterService.Clear();

            // The user's layout preference chooses between the list and grid track pages.
            if (userService.Preferences.UseListTrackSelectLayout)
                await NavigateAsync("TrackSelect");
            else
                await NavigateAsync("TrackSelectGrid");
        }

        private async Task GoToQuickplay()
        {
            // Follows the same flow as GoToThumboxer, for the Quickplay mode.
            ContentSelection.Clear();

            if (PlaybackService.gameType != WorkoutTypes.Quickplay)
                FilterService.Clear();

            PlaybackService.gameType = WorkoutTypes.Quickplay;
            FilterService.Clear();

            if (userService.Preferences.UseListTrackSelectLayout)
                await NavigateAsync("TrackSelect");
            else
                await NavigateAsync("TrackSelectGrid");
        }
    }
}
