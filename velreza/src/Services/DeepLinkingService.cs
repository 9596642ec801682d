/*
 * Routes deep links after logging in a saved user. HandleLink ignores entries whose Link flag is
 * false, resolves the services it needs from the container and logs in the first saved user. It
 * passes OnLoggedIn as the callback that picks the screen from TargetScreen. Both methods catch
 * and log exceptions instead of throwing them, and one instance is created on first access and
 * shared afterwards.
 */
using System;
using System.Threading.Tasks;
using velreza.DeepLinking;
using velreza.Infrastructure;
using velreza.ViewModels;
using Galnovik;
using Galnovik.Services;
using Galnovik.Services.Content;
using static Galnovik.Services.Content.ContentTypes;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.User;
using Prism.Ioc;
using Serilog;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace velreza.Services
{
    public class DeepLinkingService
    {
        private static DeepLinkingService _instance;

        public static DeepLinkingService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new DeepLinkingService();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Because this method is async void, callers cannot await it or see whether it succeeded.
        /// </summary>
        public async void HandleLink(DeepLinkInfo link)
        {
            if (!link.Link)
            {
                return;
            }

            var userService = ContainerLocator.Container.Resolve<IUserService>();
            var permissionService = ContainerLocator.Container.Resolve<IPermissionService>();
            var headUnitService = ContainerLocator.Container.Resolve<IBluetoothService>();
            var deviceVersion = ContainerLocator.Container.Resolve<IDeviceVersion>();

            try
            {
                var users = await userService.Account.GetSavedUsers();
                // Only the first saved user is used; with no saved users, the link is dropped
                // without navigating.
                if(users?.Count > 0)
                {
                    var user = users[0];
                    await UserSelectViewModel.LoginUser(permissionService, userService, headUnitService, deviceVersion, user, async () =>
                    {
                        await OnLoggedIn(link);
                    });
                }
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }

        private async Task OnLoggedIn(DeepLinkInfo link)
        {
            try
            {
                // Preplay needs both a content id and a game type. The global gameType is set
                // before the fetch, and the fetch passes whether the device is a tablet. A missing
                // track ends the method without navigating.
                if(link.TargetScreen == "Preplay")
                {
                    if (string.IsNullOrEmpty(link.ContentId) || link.GameType == WorkoutTypes.None)
                    {
                        return;
                    }

                    var contentService = ContainerLocator.Container.Resolve<IContentService>();

                    PlaybackService.gameType = link.GameType;
                    var track = await contentService.GetContentByID(link.ContentId, false, Device.Idiom == TargetIdiom.Tablet);
                    if(track == null)
                    {
                        return;
                    }
                    // The track is added to ContentSelection before navigating to
                    // DifficultySelect.
                    ContentSelection.Add(new SongSelection
                    {
                        Track = track
                    });
                    await GalnovikViewModelBase.CurrentPage.NavigateAsync("DifficultySelect");
                    return;
                }
                else if (link.TargetScreen == "ContentSelect")
                {
                    var userService = ContainerLocator.Container.Resolve<IUserService>();

                    // The global game type is set even for types that the switch below does not
                    // route.
                    PlaybackService.gameType = link.GameType;

                    // Rounds and Mashup go to the list or grid track screen, depending on the
                    // user's layout preference. The countdown and PointCali types go to
                    // WorkoutSelect, FourMinuteSprint goes Home, and any other type, including
                    // None, navigates nowhere.
                    switch (link.GameType)
                    {
                        case WorkoutTypes.Rounds:
                        case WorkoutTypes.Mashup:
                            if (userService.Preferences.UseListTrackSelectLayout)
                            {
                                await GalnovikViewModelBase.CurrentPage.NavigateAsync("TrackSelect");
                            }
                            else
                            {
                                await GalnovikViewModelBase.CurrentPage.NavigateAsync("TrackSelectGrid");
                            }
                            return;
                        case WorkoutTypes.FourMinuteCountdown:
                        case WorkoutTypes.FourMinuteFlowCountdown:
                        case WorkoutTypes.PointCali:
                            await GalnovikViewModelBase.CurrentPage.NavigateAsync("WorkoutSelect");
                            return;
                        case WorkoutTypes.FourMinuteSprint:
                            await GalnovikViewModelBase.CurrentPage.NavigateAsync("Home");
                            return;
                    }
                    return;
                }
                else if(link.TargetScreen == "CommunityChallengeDescription")
                {
                    var userService = ContainerLocator.Container.Resolve<IUserService>();

                    var activeChallenges = await userService.WorkoutHistory.GetActiveCommunityChallenges();
                    foreach (var challenge in activeChallenges)
                    {
                        if (challenge.id == link.ChallengeId)
                        {
                            PlaybackService.currentRound = challenge;
                            await GalnovikViewModelBase.CurrentPage.NavigateAsync(link.TargetScreen);
                            return;
                        }
                    }

                    var completedChallenges = await userService.WorkoutHistory.GetCompletedCommunityChallenges();
                    foreach (var challenge in completedChallenges)
                    {
                        if (challenge.id == link.ChallengeId)
                        {
                            PlaybackService.currentRound = challenge;
                            challenge.JustCompleted = true;
                            await GalnovikViewModelBase.CurrentPage.NavigateAsync(link.TargetScreen);
                            return;
                        }
                    }
                    await GalnovikViewModelBase.CurrentPage.NavigateAsync("ChallengesHub");
                    return;
                }
                // Any other TargetScreen is used directly as the navigation name; for example,
                // "Home" navigates to Home.
                await GalnovikViewModelBase.CurrentPage.NavigateAsync(link.TargetScreen);
            }
            catch (Exception e)
            {
                // A failure is only logged; no fallback navigation happens, so the user stays on
                // the current page.
                Log.Error(e, e.Message);
            }
        }
    }
}
