/*
 * Closes the questionnaire by loading recommended content in the background and, on Continue,
 * leaving for Preferences when editing from settings or for Home otherwise. After a fresh sign-up,
 * Home is given either a tutorial track or a tooltip flag. In the settings case, the shared
 * navigation stack is trimmed of the questionnaire pages before navigating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using velreza.Infrastructure;
using Galnovik.Services.Content;
using Galnovik.Services.User;
using Prism.Navigation;
using ReactiveUI;
using Xamarin.Forms;

namespace velreza.ViewModels
{
    public class Questionnaire_PersonalizeViewModel : EditProfileViewModel
    {
        private List<Content> recommendedContent;

        #region Constructor
        public Questionnaire_PersonalizeViewModel(INavigationService navigationService, IUserService userService, IContentService contentService) : base(navigationService, userService)
        {
            this.ContinueCommand = ReactiveCommand.CreateFromTask(this.Continue);
            // This load runs in the background without being awaited. RecommendedContent stays
            // null until it completes, so a Continue that runs earlier takes the plain Home path.
            Task.Run(async () => RecommendedContent = await contentService.GetRecommended(Device.Idiom == TargetIdiom.Tablet));
        }

        #endregion

        #region Properties

        public override bool HasBackButton => false;

        public override string Title
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Tablets get 1.5 times the phone width: 184.5 versus 123.0.
        /// </summary>
        public double TabletBucketWidthRequest=> Device.Idiom == TargetIdiom.Tablet ? 184.5 : 123.0;

        public List<Content> RecommendedContent
        {
            get
            {
                return this.recommendedContent;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref this.recommendedContent, value);
            }
        }

        #endregion

        #region Commands
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ContinueCommand { get; private set; }

        private async Task Continue()
        {
            // If setting up, unstack questionnaire pages off it
            if (this.userService.SettingsQuestionnaire)
            {
                // Entries are popped until Preferences is on top, and then Preferences itself is
                // popped too.
                while (GalnovikViewModelBase.NavigationStack.Peek() != "Preferences")
                    GalnovikViewModelBase.NavigationStack.Pop();

                GalnovikViewModelBase.NavigationStack.Pop();
            }

            // The tutorial or tooltip parameters apply only to a fresh sign-up outside settings
            // that has at least one recommended item.
            if (this.userService.JustSignedUp && this.RecommendedContent?.Count > 0 && !this.userService.SettingsQuestionnaire)
            {
                var tutorialTracks = this.RecommendedContent.Where(x => x.WorkoutType == ContentTypes.WorkoutTypes.Tutorial);
                // When GalnovikStatus is zero or null and a tutorial item exists, the first
                // tutorial item is handed to Home. Otherwise Home gets showTooltips.
                if ((GalnovikStatus == 0 || GalnovikStatus == null) && tutorialTracks.Count() > 0)
                    await NavigateAsync("Home", new NavigationParameters { { "tutorialTrack", tutorialTracks.First() } }, false);
                else
                    await NavigateAsync("Home", new NavigationParameters { {"showTooltips", true} }, false);
            }
            else
                await NavigateAsync(this.userService.SettingsQuestionnaire ? "Preferences" : "Home", null, false);

        }

        #endregion
    }
}
