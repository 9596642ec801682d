/*
 * Backs the home tab. It loads a featured track and the content buckets in the background, works
 * out the banner art, caption, gradient colour and visibility from the featured track and the
 * mode, and sends taps to playback or to other screens. Mode starts as Roundup in December and
 * otherwise keeps its default, Normal; it picks both the banner and what a banner tap does. A
 * chosen track reaches the next screen through ContentSelection and static PlaybackService fields,
 * which PlayTrack fills before it navigates. The welcome popup moves through states by swapping
 * its texts and its two commands.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Linq;
using System.Reactive;
using Prism.Navigation;
using Plugin.SimpleAudioPlayer;
using System.Reactive.Linq;
using ReactiveUI;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using Galnovik;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.Gameplay;
using velreza.Infrastructure;
using Galnovik.Services.Interfaces;
using Galnovik.Services.Content;
using Galnovik.Services;
using SkiaSharp;
using System.Reactive.Disposables;
using Galnovik.Services.User;
using static Galnovik.Services.Content.ContentTypes.WorkoutTypes;
using Serilog;
using Galnovik.Api.Client;

namespace velreza.ViewModels
{
    public class HomeViewModel : BottomBarViewModelBase
    {
        /// <summary>
        /// Mode values are ordered, and the bucket request tests Mode &gt; Normal. Any value added
        /// after Normal counts as a special mode there.
        /// </summary>
        public enum HomeMode
        {
            Normal,
            Roundup,
            Challenges
        }

        private IContentService contentService;
        private IUserService userService;
        private HomeMode mode;
        public HomeMode Mode
        {
            get { return mode; }
            set { this.RaiseAndSetIfChanged(ref mode, value); }
        }

        protected readonly ObservableAsPropertyHelper<bool> featuredGradientVisible;
        public bool FeaturedGradientVisible
        {
            get => featuredGradientVisible.Value;
        }

        protected readonly ObservableAsPropertyHelper<bool> featuredTextVisible;
        public bool FeaturedTextVisible
        {
            get => featuredTextVisible.Value;
        }

        /// <summary>
        /// A tablet gets twice the phone font size: 30 against 15.
        /// </summary>
        public double TabletFontSize
        {
            get { return Device.Idiom == TargetIdiom.Tablet ? 30 : 15; }
        }

        /// <summary>
        /// The tablet width is the phone width times 1.5: 123 × 1.5 = 184.5.
        /// </summary>
        public double TabletBucketWidthRequest
        {
            get { return Device.Idiom == TargetIdiom.Tablet ? 184.5 : 123; }
        }

        public override string Title
        {
            get
            {
                return "GALNOVIK";
            }
        }

        /// <summary>
        /// Index of the home tab in the bottom bar.
        /// </summary>
        public override int NavbarTab =>
            0;

        public override bool HasSettingsCog
        {
            get { return true; }
        }

        /// <summary>
        /// Filled once by the background bucket load in the constructor. It stays null until that
        /// load finishes, so code that reads it early, such as the questionnaire advance command,
        /// can throw. That command catches the exception.
        /// </summary>
        private ObservableCollection<ContentBucket> contentBuckets;
        public ObservableCollection<ContentBucket> ContentBuckets
        {
            get { return contentBuckets; }
            set { this.RaiseAndSetIfChanged(ref contentBuckets, value); }
        }

        private bool showWelcomePopup;
        public bool ShowWelcomePopup
        {
            get { return showWelcomePopup; }
            set { this.RaiseAndSetIfChanged(ref showWelcomePopup, value); }
        }

        private string welcomePopupTitle;
        public string WelcomePopupTitle
        {
            get { return welcomePopupTitle; }
            set { this.RaiseAndSetIfChanged(ref welcomePopupTitle, value); }
        }

        private string welcomePopupText;
        public string WelcomePopupText
        {
            get { return welcomePopupText; }
            set { this.RaiseAndSetIfChanged(ref welcomePopupText, value); }
        }

        private string welcomePopupAdvanceText;
        public string WelcomePopupAdvanceText
        {
            get { return welcomePopupAdvanceText; }
            set { this.RaiseAndSetIfChanged(ref welcomePopupAdvanceText, value); }
        }

        private string welcomePopupDeclineText;
        public string WelcomePopupDeclineText
        {
            get { return welcomePopupDeclineText; }
            set { this.RaiseAndSetIfChanged(ref welcomePopupDeclineText, value); }
        }

        /// <summary>
        /// The track offered by the "first punch track" popup. The popup's advance command reads it
        /// when tapped, not when the command is built.
        /// </summary>
        private Content suggestContent;
        public Content SuggestContent
        {
            get { return suggestContent; }
            set { this.RaiseAndSetIfChanged(ref suggestContent, value); }
        }

        /// <summary>
        /// While either tooltip flag is true, AttemptNavigation returns false. Dismissing the home
        /// tooltip turns on the settings tooltip, so navigation stays blocked until both tooltips
        /// are dismissed.
        /// </summary>
        private bool homeTooltip;
        public bool HomeTooltip
        {
            get { return homeTooltip; }
            set { this.RaiseAndSetIfChanged(ref homeTooltip, value); }
        }

        private bool settingsTooltip;
        public bool SettingsTooltip
        {
            get { return settingsTooltip; }
            set { this.RaiseAndSetIfChanged(ref settingsTooltip, value); }
        }

        /// <summary>
        /// These two commands are swapped at runtime as the popup changes state. Their setters
        /// raise change notifications so that the popup buttons rebind to the current command.
        /// </summary>
        private ReactiveCommand<Unit, Unit> welcomePopupAdvanceCommand;
        private ReactiveCommand<Unit, Unit> welcomePopupDeclineCommand;

        public ReactiveCommand<Unit, Unit> FeaturedTrackCommand { get; private set; }
        public ReactiveCommand<ContentBucketItem, Unit> PlayBucketItemCommand { get; private set; }
        public ReactiveCommand<CommunityChallenge, Unit> ViewCommunityChallengeCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> WelcomePopupAdvanceCommand
        {
            get { return welcomePopupAdvanceCommand; }
            private set { this.RaiseAndSetIfChanged(ref welcomePopupAdvanceCommand, value); }
        }
        public ReactiveCommand<Unit, Unit> WelcomePopupDeclineCommand
        {
            get { return welcomePopupDeclineCommand; }
            private set { this.RaiseAndSetIfChanged(ref welcomePopupDeclineCommand, value); }
        }
        public ReactiveCommand<Unit, Unit> DismissHomeTooltipCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> DismissSettingsTooltipCommand { get; private set; }

        public HomeViewModel(INavigationService navigationService, IContentService contentService, IPlatformImage platformImage,
            IUserService userService, IRatingService ratingService, IBluetoothService headUnitService)
            : base(navigationService, userService)
        {
            // A December start uses Roundup mode. Because SetFeaturedTrack only loads a track in
            // Normal mode, the banner then shows the recap image and no track is fetched.
            if (DateTime.Now.Month == 12)
            {
                Mode = HomeMode.Roundup;
            }

            this.contentService = contentService;
            this.userService = userService;

            // In Normal mode with no featured track loaded yet, the tap does nothing. In the other
            // modes the track argument is passed through, but PlayFeaturedTrack ignores it there.
            FeaturedTrackCommand = ReactiveCommand.CreateFromTask(() => Mode == HomeMode.Normal && FeaturedTrack == null ? Task.CompletedTask : PlayFeaturedTrack(FeaturedTrack));

            PlayBucketItemCommand = ReactiveCommand.CreateFromTask<ContentBucketItem>(PlayCarouselTrack);
            ViewCommunityChallengeCommand = ReactiveCommand.CreateFromTask<CommunityChallenge>(ViewCommunityChallenge);
            DismissHomeTooltipCommand = ReactiveCommand.Create(() => { HomeTooltip = false; SettingsTooltip = true; });
            DismissSettingsTooltipCommand = ReactiveCommand.Create(() => { SettingsTooltip = false; });

            // Recomputes the banner whenever either FeaturedTrack or Mode changes. Roundup and
            // Challenges use fixed images, and Normal uses the track's tile, which is null until a
            // track loads.
            featuredArt = this.WhenAnyValue(x => x.FeaturedTrack)
                .CombineLatest(this.WhenAnyValue(x => x.Mode), (Content f, HomeMode m) =>
                {
                    switch (Mode)
                    {
                        case HomeMode.Roundup:
                            return ImageSource.FromResource("velreza.Images.TODOMove.Recap.png");
                        case HomeMode.Challenges:
                            return ImageSource.FromFile(Utils.LBImage.Get("IntroducingChallenges.png"));
                        case HomeMode.Normal:
                        default:
                            return f?.TileURL;
                    }
                })
                .Do(async x =>
                {
                    if (FeaturedTrack == null)
                    {
                        switch (Mode)
                        {
                            case HomeMode.Roundup:
                                GradientColor = Color.FromHex("4A5C46");
                                break;
                            case HomeMode.Challenges:
                                GradientColor = Color.FromHex("ABABAB");
                                break;
                            default:
                                GradientColor = Color.Transparent;
                                break;
                        }
                    }
                    else
                    {
                        var data = await platformImage.GetBitmapData(FeaturedTrack.TileURL);
                        if (data == null)
                        {
                            GradientColor = Color.Transparent;
                        }
                        else
                        {
                            var crop = new Rectangle(0, 0, data.Size.Width, data.Size.Height);
                            var color = data.GetAverageColor(crop);
                            GradientColor = color;
                        }
                    }
                })
                .ToProperty(this, x => x.FeaturedArt);
            // Caption such as "Artist • Name". It is empty rather than null while no track is set.
            featuredTrackNameArtist = this.WhenAnyValue(x => x.FeaturedTrack)
                .Select(x => x == null ? string.Empty : $"{x.Artist} • {x.Name}")
                .ToProperty(this, x => x.FeaturedTrackNameArtist);
            featuredTrackReleased = this.WhenAnyValue(x => x.FeaturedTrack)
                .Select(x => x?.Date)
                .ToProperty(this, x => x.FeaturedTrackReleased);
            // A missing track or a missing Premium value both count as not premium.
            featuredTrackIsPremium = this.WhenAnyValue(x => x.FeaturedTrack)
                .Select(x => x?.Premium ?? false)
                .ToProperty(this, x => x.FeaturedTrackIsPremium);

            // The gradient and the caption text only appear in Normal mode, because the fixed
            // Roundup and Challenges images carry no track details.
            featuredGradientVisible = this.WhenAnyValue(x => x.Mode)
            .Select(x => x == HomeMode.Normal)
            .ToProperty(this, x => x.FeaturedGradientVisible);
            featuredTextVisible = this.WhenAnyValue(x => x.Mode)
            .Select(x => x == HomeMode.Normal)
            .ToProperty(this, x => x.FeaturedTextVisible);

            // The review prompt only appears after content was completed this session, and never
            // straight after sign-up. It also needs at least 90 days since the last prompt, or no
            // earlier prompt. For example, a prompt made 100 days ago passes the test, and one
            // made 30 days ago does not.
            if (PlaybackService.completedContentThisSession && !userService.JustSignedUp)
            {
                if (!userService.Preferences.LastReviewPrompt.HasValue ||
                    (DateTime.UtcNow - userService.Preferences.LastReviewPrompt.Value).TotalDays >= 90)
                {
                    SetBlockNavigation(() =>
                    {
                        ratingService.RequestReview(userService.Account.CurrentUser.Email, userService.Account.CurrentUser.FullName,
                            headUnitService.HeadUnitTransport.LastConnectedSerialNumber, (enjoying) =>
                            {
                                userService.Preferences.HasReviewed = enjoying;
                                userService.Preferences.LastReviewPrompt = DateTime.UtcNow;
                            });
                    });
                }
            }

            // Both loads run off the constructor so that building the view model doesn't wait for
            // the network. The banner and the buckets fill in later through their change
            // notifications.
            _ = Task.Run(async () =>
            {
                await SetFeaturedTrack(0);
            });

            _ = Task.Run(async () =>
            {
                // Mode is already final here, so Roundup requests the special-mode buckets. The
                // last argument is true only on the user's first visit to home. The flag is set
                // after the load, so a failed load leaves it unset.
                var buckets = await contentService.GetHomeScreenBuckets(Device.Idiom == TargetIdiom.Tablet, userService, Mode > HomeMode.Normal, !userService.UserViewedHome);
                ContentBuckets = new ObservableCollection<ContentBucket>(buckets);
                userService.UserViewedHome = true;
            });
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // Clears any selection left from the last visit, so PlayTrack always starts from an
            // empty list.
            ContentSelection.Clear();
            HitFeaturedTrack = false;

            // Returning from the tutorial track, or an explicit showTooltips parameter, starts the
            // tooltip sequence. The tutorial flag is reset just after, so the tooltips show only
            // once per tutorial run.
            if (PlaybackService.isTutorialTrack || parameters.ContainsKey("showTooltips"))
            {
                HomeTooltip = true;
            }
            PlaybackService.isTutorialTrack = false;

            // A tutorial track handed in by the previous screen skips the questionnaire popup and
            // offers that track straight away. Otherwise the welcome popup appears until
            // HasSeenWelcomePopup is set.
            if (parameters.ContainsKey("tutorialTrack"))
            {
                SetBlockNavigation(() =>
                {
                    SuggestContent = (Content)parameters["tutorialTrack"];
                    WelcomePopupTitle = "Kick it off with your first punch track!";
                    WelcomePopupAdvanceText = "Start Punching";
                    WelcomePopupDeclineText = "Complete Later";
                    WelcomePopupAdvanceCommand = ReactiveCommand.CreateFromTask(() =>
                    {
                        PlaybackService.isTutorialTrack = true;
                        return PlayTrack(SuggestContent);
                    });
                    // Declining starts the tooltip sequence instead of playback.
                    WelcomePopupDeclineCommand = ReactiveCommand.Create(() => { ShowWelcomePopup = false; HomeTooltip = true; });
                    ShowWelcomePopup = true;
                });
            }
            else if (!userService.Preferences.HasSeenWelcomePopup)
            {
                SetBlockNavigation(() =>
                {
                    SetUpWelcomePopup();
                });
            }

            base.OnNavigatedTo(parameters);
        }

        /// <summary>
        /// Static, so other screens can tell whether the last home visit ended by picking a track.
        /// It is reset on every arrival and set by PlayTrack.
        /// </summary>
        public static bool HitFeaturedTrack { get; private set; }

        /// <summary>
        /// Takes the item at index newNum from the gameplay content list, only in Normal mode. A
        /// failed request or an index past the end of the list is logged, and FeaturedTrack keeps
        /// its old value, null on first load.
        /// </summary>
        async Task SetFeaturedTrack(int newNum)
        {
            try
            {
                if (Mode == HomeMode.Normal)
                {
                    FeaturedTrack = (await contentService.GetContent(Gameplay, false, Device.Idiom == TargetIdiom.Tablet))[newNum];
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }

        private Content featuredTrack;
        public Content FeaturedTrack
        {
            get { return featuredTrack; }
            set { this.RaiseAndSetIfChanged(ref featuredTrack, value); }
        }

        private readonly ObservableAsPropertyHelper<ImageSource> featuredArt;
        public ImageSource FeaturedArt => featuredArt.Value;

        private readonly ObservableAsPropertyHelper<string> featuredTrackNameArtist;
        public string FeaturedTrackNameArtist => featuredTrackNameArtist.Value;

        private readonly ObservableAsPropertyHelper<string> featuredTrackReleased;
        public string FeaturedTrackReleased => featuredTrackReleased.Value;

        private readonly ObservableAsPropertyHelper<bool> featuredTrackIsPremium;
        public bool FeaturedTrackIsPremium => featuredTrackIsPremium.Value;

        Color gradientColor;
        public Color GradientColor
        {
            get { return gradientColor; }
            set { this.RaiseAndSetIfChanged(ref gradientColor, value); }
        }

        /// <summary>
        /// The tap is dropped while navigation is blocked. Each mode then leads to a different
        /// screen.
        /// </summary>
        async Task PlayFeaturedTrack(Content track)
        {
            if (!AttemptNavigation())
            {
                return;
            }

            switch (Mode)
            {
                case HomeMode.Roundup:
                    {
                        Analytics.AnalyticsClient.EnteredShareScreen("Home");
                        PersonalProgressViewModel.BackLocation = "Home";
                        // The static BackLocation and ImageStream are set before navigating so
                        // that the progress screen can read them on arrival. The
                        // GALNOVIK_RECAP_URL environment variable overrides the built-in address,
                        // whose host is chosen by ApiClientBase.PROD.
                        PersonalProgressViewModel.ImageStream = await userService.WorkoutHistory.GetSocialImage(Environment.GetEnvironmentVariable("GALNOVIK_RECAP_URL") ?? $"https://api.{(ApiClientBase.PROD ? "prod" : "dev")}.recap-host.example/2021_09/api/profiles/recap/2021");
                        await NavigateAsync("PersonalProgress");
                        break;
                    }
                case HomeMode.Challenges:
                    {
                        Analytics.AnalyticsClient.TappedChallengesTutorial();
                        // Builds a Challenge-type Content on the spot and goes straight to video
                        // playback, skipping the difficulty screen. Because the item is not
                        // Gameplay, PlayTrack records difficulty 0 for it.
                        await PlayTrack(new Content() { WorkoutType = Challenge, Name = "Introduction to Challenges", LengthSeconds = 64, VideoURL = "https://stream.mux.com/KQ2xc8d8o7vxgwU2JL5sz6Y02c3lbc6mfEp2AKWdRbro.m3u8", SkipCountdown = true }, "/Playback_Video");
                        break;
                    }
                default:
                    {
                        Analytics.AnalyticsClient.FeaturedContentSelected(new SongSelection() { Track = track, Difficulty = userService.Preferences.LastDifficulty });
                        await PlayTrack(track);
                        break;
                    }
            }
        }
        /// <summary>
        /// The selection is sent to analytics before the navigation check, so it is recorded even
        /// when a tooltip blocks the tap.
        /// </summary>
        async Task PlayCarouselTrack(ContentBucketItem track)
        {
            Analytics.AnalyticsClient.CarouselContentSelected(track.BucketName, new SongSelection() { Track = track.Content, Difficulty = userService.Preferences.LastDifficulty }, track.Content.WhyRecommended);

            if (!AttemptNavigation())
            {
                return;
            }

            await PlayTrack(track.Content);
        }

        /// <summary>
        /// Fills the shared selection and the game type before navigating, because the target
        /// screen reads them. Gameplay tracks take the user's last difficulty and other workout
        /// types take 0. The default target is the difficulty screen, and callers with no
        /// difficulty step pass their own target.
        /// </summary>
        async Task PlayTrack(Content track, string targetScreen = "DifficultySelect")
        {
            HitFeaturedTrack = true;

            ContentSelection.Add(new SongSelection()
            {
                Track = track,
                Difficulty = track.WorkoutType == Gameplay ? userService.Preferences.LastDifficulty : 0
            });

            PlaybackService.gameType = track.WorkoutType;

            await NavigateAsync(targetScreen);
        }

        /// <summary>
        /// The challenge is stored on PlaybackService and reported to analytics before the
        /// navigation check, so both happen even when the navigation is blocked.
        /// </summary>
        async Task ViewCommunityChallenge(CommunityChallenge challenge)
        {
            PlaybackService.currentRound = challenge;

            Analytics.AnalyticsClient.ViewCommunityChallenge(challenge, "Home");

            if (!AttemptNavigation())
            {
                return;
            }

            await NavigateAsync("CommunityChallengeDescription");
        }

        /// <summary>
        /// Second popup state, reached by declining the questionnaire. The popup is marked as seen
        /// at this point, so it won't return on later visits whatever the user picks next.
        /// </summary>
        void DeclineQuestionnaire()
        {
            Analytics.AnalyticsClient.PromptedQuestionnaire(false, !userService.JustSignedUp);
            userService.Preferences.HasSeenWelcomePopup = true;

            WelcomePopupTitle = "Are you sure?";
            WelcomePopupText = userService.JustSignedUp
                ? "This information helps us suggest the best content for your music taste and workout preferences. Complete your personal information later in Profile. Complete your personalization preferences later in Settings."
                : "This information helps us suggest the best content for your music taste and workout preferences.\n\nYour personal information can be completed later in Profile.\n\nYour recommendation preferences can be completed later in Settings.";
            WelcomePopupAdvanceText = "Yes, leave questionnaire";
            WelcomePopupDeclineText = "Go back";

            // New users who confirm are moved on to a first-track offer. Other users just close
            // the popup.
            WelcomePopupAdvanceCommand = ReactiveCommand.Create(() =>
            {
                if (userService.JustSignedUp)
                {
                    try
                    {
                        // Takes the first Gameplay item from the first non-empty "Recommended for
                        // You" bucket. If no such bucket or item exists, or the buckets haven't
                        // loaded, First throws, and the catch closes the popup instead.
                        SuggestContent = ContentBuckets
                            .Where(x => x.Name == "Recommended for You" && x.Contents.Count > 0)
                            .First()
                            .Contents
                            .Where(x => x.WorkoutType == Gameplay)
                            .First();

                        WelcomePopupTitle = "Kick it off with your first punch track!";
                        WelcomePopupAdvanceText = "Start Punching";
                        WelcomePopupDeclineText = "Complete Later";
                        WelcomePopupAdvanceCommand = ReactiveCommand.CreateFromTask(() =>
                        {
                            PlaybackService.isTutorialTrack = true;
                            return PlayTrack(SuggestContent);
                        });
                        WelcomePopupDeclineCommand = ReactiveCommand.Create(() => { ShowWelcomePopup = false; HomeTooltip = true; });
                    }
                    catch (Exception ex)
                    {
                        ShowWelcomePopup = false;
                        Log.Error(ex, ex.Message);
                    }
                }
                else
                {
                    ShowWelcomePopup = false;
                }
            });
            // "Go back" rebuilds the first popup state, which sets the welcome texts and commands
            // again.
            WelcomePopupDeclineCommand = ReactiveCommand.Create(() => SetUpWelcomePopup());
        }

        /// <summary>
        /// First popup state. New users go straight to the start of the questionnaire. Returning
        /// users are sent to their first unanswered step.
        /// </summary>
        void SetUpWelcomePopup()
        {
            if (userService.JustSignedUp)
            {
                WelcomePopupTitle = "Welcome to Galnovik!";
                WelcomePopupText = "Tell us a little about yourself, your music preferences, and your workout experience to help us to curate the best Galnovik experience for you.";
                WelcomePopupAdvanceCommand = ReactiveCommand.CreateFromTask(async () =>
                {
                    Analytics.AnalyticsClient.PromptedQuestionnaire(true, !userService.JustSignedUp);
                    userService.Preferences.HasSeenWelcomePopup = true;
                    await NavigateAsync("Questionnaire_DOB");
                });
            }
            else
            {
                WelcomePopupTitle = "Welcome back!";
                WelcomePopupText = "We've made some app updates to personalize your Galnovik experience.\n\nAnswer a few questions to complete your Profile and improve content recommendations.";
                WelcomePopupAdvanceCommand = ReactiveCommand.CreateFromTask(async () =>
                {
                    Analytics.AnalyticsClient.PromptedQuestionnaire(true, !userService.JustSignedUp);
                    userService.Preferences.HasSeenWelcomePopup = true;

                    // The checks run in a fixed order, and the first missing item picks the page.
                    // For example, a profile with a location and a profile image, but with a birth
                    // date of 1 January 1900, goes to Questionnaire_DOB, because that date counts
                    // as unset. A profile with nothing missing goes to the genre step.
                    var profile = await userService.WorkoutHistory.GetProfile(false, "");
                    var userInfo = profile.userInfo;
                    var questionnaire = await userService.WorkoutHistory.GetQuestionnaire(true);

                    if (userInfo == null || string.IsNullOrEmpty(userInfo.location))
                    {
                        await NavigateAsync("Questionnaire_Location");
                    }
                    else if (questionnaire.hasProfileImage != true)
                    {
                        await NavigateAsync("Questionnaire_ProfileImage");
                    }
                    else if (!userInfo.dob.HasValue || userInfo.dob.Value == new DateTime(1900, 1, 1))
                    {
                        await NavigateAsync("Questionnaire_DOB");
                    }
                    else if (!userInfo.gender.HasValue)
                    {
                        await NavigateAsync("Questionnaire_Gender");
                    }
                    else if (!userInfo.weightKg.HasValue || !userInfo.heightCm.HasValue)
                    {
                        await NavigateAsync("Questionnaire_Weight");
                    }
                    else
                    {
                        await NavigateAsync("Questionnaire_Genre");
                    }
                });
            }

            // These texts and the decline command are the same for both branches, so they are set
            // after the if/else.
            ShowWelcomePopup = true;
            WelcomePopupAdvanceText = "Let's Get Started";
            WelcomePopupDeclineText = "Complete Later";
            WelcomePopupDeclineCommand = ReactiveCommand.Create(() => DeclineQuestionnaire());
        }

        /// <summary>
        /// Adds the tooltip check to the base rule, so every tap handler that calls this does
        /// nothing while a tooltip is showing.
        /// </summary>
        protected override bool AttemptNavigation()
        {
            return base.AttemptNavigation() && !HomeTooltip && !SettingsTooltip;
        }
    }
}
