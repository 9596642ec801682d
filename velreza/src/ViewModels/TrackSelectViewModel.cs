/*
 * Drives the track selection screen: it loads the workout content list, narrows and orders it
 * through the shared FilterService and SortingService, and marks each track as selected or not by
 * checking the shared ContentSelection. Selecting, clearing, favouriting, previewing and
 * navigating are exposed as ReactiveUI commands, and each selection change recomputes the total
 * time and the continue button state. OnNavigatedTo subscribes to filter and sorting change events
 * and OnNavigatedFrom removes them, with navigationVersion keeping a slow load from subscribing
 * after the page was left. Audio previews are guarded by previewLock, a cancellation source and a
 * one-shot 15 second timer, so only one preview runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Galnovik;
using Galnovik.Services.Content;
using Galnovik.Services.User;
using Galnovik.XamarinForms.Themes;
using velreza.Analytics;
using velreza.Infrastructure;
using Plugin.SimpleAudioPlayer;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.ViewModels
{
    public class TrackSelectViewModel : TopBarViewModelBase
    {
        /// <summary>
        /// Holds the preferences used for favourites, the stored sort option, the last difficulty
        /// and the layout choice.
        /// </summary>
        internal readonly IUserService userService;
        private readonly IContentService contentService;

        /// <summary>
        /// Result of the active filters; a null value makes UpdateFilters fall back to the full
        /// list.
        /// </summary>
        private List<Content> filteredWorkouts;
        /// <summary>
        /// Full content list loaded on each navigation to the page; it becomes empty if loading
        /// fails.
        /// </summary>
        private List<Content> unmodifiedWorkoutList;

        /// <summary>
        /// Colour strings written onto each Content item so its tile shows as selected or
        /// unselected.
        /// </summary>
        private readonly string selectedColor = DarkTheme.GetColorByName("PrimaryMain");
        private readonly string unselectedTitleColor = DarkTheme.GetColorByName("TextLightPrimary");
        private readonly string unselectedArtistColor = DarkTheme.GetColorByName("TextDarkSecondary");
        private readonly string selectedArtistColor = DarkTheme.GetColorByName("TextDarkPrimary");
        private readonly string textDarkDisabled = DarkTheme.GetColorByName("TextDarkDisabled");
        private readonly string unselectedTimePillColor = DarkTheme.GetColorByName("BackgroundDarkPrimary");
        /// <summary>
        /// Preview button colours, assigned in the constructor and written onto tracks while a
        /// preview starts or ends.
        /// </summary>
        private readonly Color enabledPreview;
        private readonly Color disabledPreview;

        /// <summary>
        /// Recomputed on every navigation from PlaybackService.gameType; it drives the subtitle and
        /// whether the non-premium filter is added.
        /// </summary>
        private bool isThumboxer;
        public bool IsThumboxer
        {
            get => isThumboxer;
            set => this.RaiseAndSetIfChanged(ref isThumboxer, value);
        }

        public override string Title => "WORKOUT";

        readonly ObservableAsPropertyHelper<string> subtitle;
        public override string Subtitle => subtitle.Value;

        public override bool HasBackButton => true;
        public override bool HasSettingsCog => true;

        public TrackSelectViewModel(INavigationService navigationService, IUserService userService, IContentService contentService) : base(navigationService)
        {
            this.userService = userService;
            this.contentService = contentService;

            SelectSongCommand = ReactiveCommand.Create<Content>(SelectSong);
            FilterButtonCommand = ReactiveCommand.CreateFromTask(FilterButtonHit);
            SetFavoriteCommand = ReactiveCommand.Create<string>(FavoriteSong);
            PlayPreviewCommand = ReactiveCommand.Create<string>(PlayPreview);

            AdvanceCommand = ReactiveCommand.CreateFromTask(Advance);
            ClearCommand = ReactiveCommand.Create(ClearSelectedSongs);
            FilterChipCommand = ReactiveCommand.Create<object>(RemoveFilter);

            ChangeLayoutCommand = ReactiveCommand.CreateFromTask(ChangeLayout);

            // ContinueText is either "Add Tracks" or "Play N Track(s)", so the text colour
            // switches as soon as at least one track is selected: with no selection it is
            // selectedArtistColor, and with "Play 2 Tracks" it is unselectedTitleColor.
            continueTextColor =
                this.WhenAnyValue(x => x.ContinueText)
                .Select(text => text.Contains("Play") ? unselectedTitleColor : selectedArtistColor)
                .ToProperty(this, nameof(ContinueTextColor));

            subtitle = this.WhenAnyValue(x => x.IsThumboxer)
                .Select(x => x ? "Thumboxer" : "Punch Tracks")
                .ToProperty(this, nameof(Subtitle));

            enabledPreview = DarkTheme.GetXColorByName("TextLightPrimary");
            disabledPreview = DarkTheme.GetXColorByName("BackgroundDarkSecondary");
        }

        /// <summary>
        /// Bound track list; UpdateFilters replaces it only when the filtered and sorted list
        /// differs, so unchanged lists keep their cards.
        /// </summary>
        private List<Content> songs = new List<Content>();
        public List<Content> Songs
        {
            get => songs;
            set => this.RaiseAndSetIfChanged(ref songs, value);
        }

        /// <summary>
        /// Clock string for the summed length of all selected tracks, reset to "00:00" when nothing
        /// is selected.
        /// </summary>
        private string selectionTime = "00:00";
        public string SelectionTime
        {
            get => selectionTime;
            set => this.RaiseAndSetIfChanged(ref selectionTime, value);
        }

        private List<object> activeFilters = new List<object>();
        public List<object> ActiveFilters
        {
            get => activeFilters;
            set => this.RaiseAndSetIfChanged(ref activeFilters, value);
        }

        private string continueText = "Add Tracks";
        public string ContinueText
        {
            get => continueText;
            set => this.RaiseAndSetIfChanged(ref continueText, value);
        }

        readonly ObservableAsPropertyHelper<string> continueTextColor;
        public string ContinueTextColor => continueTextColor.Value;

        private string continueColor = DarkTheme.GetColorByName("TextDarkDisabled");
        public string ContinueColor
        {
            get => continueColor;
            set => this.RaiseAndSetIfChanged(ref continueColor, value);
        }

        private bool showClearButton = false;
        public bool ShowClearButton
        {
            get => showClearButton;
            set => this.RaiseAndSetIfChanged(ref showClearButton, value);
        }

        /// <summary>
        /// Integer value of the current sort function, set from SortingService on navigation.
        /// </summary>
        private int currentSortingMethod = 0;
        public int CurrentSortingMethod
        {
            get => currentSortingMethod;
            set => this.RaiseAndSetIfChanged(ref currentSortingMethod, value);
        }

        public ReactiveCommand<Content, Unit> SelectSongCommand { get; set; }
        public ReactiveCommand<string, Unit> SetFavoriteCommand { get; set; }
        public ReactiveCommand<Unit, Unit> FilterButtonCommand { get; set; }
        public ReactiveCommand<string, Unit> PlayPreviewCommand { get; set; }

        public ReactiveCommand<Unit, Unit> AdvanceCommand { get; set; }
        public ReactiveCommand<Unit, Unit> ClearCommand { get; set; }

        public ReactiveCommand<object, Unit> FilterChipCommand { get; set; }

        public ReactiveCommand<Unit, Unit> ChangeLayoutCommand { get; set; }

        /// <summary>
        /// Set by the first filter button tap so repeated taps do not navigate twice; cleared again
        /// on the next OnNavigatedTo.
        /// </summary>
        private bool filterButtonHit = false;
        private readonly object filterButtonLock = new object();
        /// <summary>
        /// Incremented on every navigation to and from the page; an OnNavigatedTo that resumes
        /// after an await compares its captured value to detect that the page was left meanwhile.
        /// </summary>
        private int navigationVersion;

        /// <summary>
        /// Async void, so the page may be left while the content is loading. Example: arriving sets
        /// navigationVersion to 1 and the load starts; leaving raises it to 2 and removes handlers;
        /// when the load ends, 1 differs from 2 and no handlers are attached, so none stay attached
        /// after OnNavigatedFrom has run.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            var version = ++navigationVersion;
            await UpdateUI();

            try
            {
                // On failure the list falls back to empty so filtering and sorting below still get
                // a non-null list.
                unmodifiedWorkoutList = await contentService.GetContent(
                        ContentTypes.WorkoutTypes.Moonboxer,
                        forceDownload: false,
                        tablet: Device.Idiom == TargetIdiom.Tablet);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                unmodifiedWorkoutList = new List<Content>();
            }

            IsThumboxer = PlaybackService.gameType == ContentTypes.WorkoutTypes.Thumboxer;

            filterButtonHit = false;

            // The non-premium filter is added to the shared FilterService, so it appears among the
            // active filter chips.
            if (IsThumboxer)
            {
                FilterService.AddFilter(FilterService.NonPremiumFilter);
            }

            // Restores the sort stored for this game type; when parsing leaves no method, newest
            // first is used.
            SortingService.TryParseSortingMethod(userService.Preferences.GetSortingOption(PlaybackService.gameType));

            if (SortingService.SortingMethod == null)
            {
                SortingService.SortingMethod = SortingService.NewestFilter;
            }

            CurrentSortingMethod = (int)SortingService.SortingMethod.SortFunction;

            // Called once directly so the list and button are filled before any change event
            // arrives.
            UpdateFilters(null, null);
            // A page left while the content loaded is not subscribed again.
            if (version == navigationVersion)
            {
                FilterService.OnFiltersChanged += UpdateFilters;
                SortingService.OnSortingChanged += UpdateFilters;
            }

            base.OnNavigatedTo(parameters);

            // Persists later sort changes, under the same version check as the handlers above.
            if (version == navigationVersion)
                SortingService.OnSortingChanged += SetSortingOption;
        }

        /// <summary>
        /// Raising navigationVersion makes any OnNavigatedTo still awaiting its load skip its
        /// subscriptions.
        /// </summary>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);
            navigationVersion++;
            FilterService.OnFiltersChanged -= UpdateFilters;
            SortingService.OnSortingChanged -= UpdateFilters;

            // Cancels a preview that is still loading; if a preview holds the slot, the timer is
            // stopped and the reset runs at once instead of waiting for it.
            lock (previewLock)
            {
                playPreviewCancel.Cancel();

                if (!CanPlayPreview)
                {
                    endTimer.Stop();
                    OnPreviewTimeUp(null, null);
                }
            }

            SortingService.OnSortingChanged -= SetSortingOption;
        }

        /// <summary>
        /// True when filtering has no visible effect: no filtered list, a filtered list as long as
        /// the full one, or an empty one.
        /// </summary>
        private bool FilterOff() => FiltersViewModel.FilteredContent == null || FiltersViewModel.FilteredContent.Count == unmodifiedWorkoutList.Count || FiltersViewModel.FilteredContent.Count == 0;

        /// <summary>
        /// Fetches the content again, looks the track up by id, flips its favourite flag and
        /// mirrors the new state into the preferences before reporting it.
        /// </summary>
        private async void FavoriteSong(string songStoreId)
        {
            var track = (await contentService.GetContent(
                    ContentTypes.WorkoutTypes.Moonboxer,
                    forceDownload: false,
                    tablet: Device.Idiom == TargetIdiom.Tablet).ConfigureAwait(false)).Find(t => t.Id == songStoreId);

            track.Favorite = !track.Favorite;

            if (track.Favorite)
            {
                userService.Preferences.AddFavorite(ContentTypes.WorkoutTypes.Moonboxer, songStoreId);
            }
            else
            {
                userService.Preferences.RemoveFavorite(ContentTypes.WorkoutTypes.Moonboxer, songStoreId);
            }

            string gameMode = ContentTypes.ToString(ContentTypes.WorkoutTypes.Moonboxer);
            // The difficulty reported falls back to 0 when no preferences are available.
            SongSelection selection = new SongSelection { Track = track, Difficulty = userService?.Preferences?.LastDifficulty ?? 0 };
            AnalyticsClient.ContentStarred(gameMode, selection, track.Favorite, GalnovikViewModelBase.CurrentPageName);
        }

        private bool canPlayPreview = true;
        public bool CanPlayPreview
        {
            get => canPlayPreview;
            set => this.RaiseAndSetIfChanged(ref canPlayPreview, value);
        }

        private readonly object previewLock = new object();
        private string playingPreview = String.Empty;
        /// <summary>
        /// One-shot timer that ends a preview after 15 seconds; AutoReset is set to false just
        /// before each start.
        /// </summary>
        private System.Timers.Timer endTimer = new System.Timers.Timer(15 * 1000);
        /// <summary>
        /// Replaced for each preview; cancelling it stops a preview that is still loading from
        /// starting playback.
        /// </summary>
        private CancellationTokenSource playPreviewCancel = new CancellationTokenSource();
        /// <summary>
        /// The first block claims the single preview slot under previewLock. If a preview already
        /// holds it, tapping the same track stops it and tapping another track does nothing.
        /// Otherwise the tapped track gets a pause icon and the enabled colour and all others get a
        /// play icon and the disabled colour, its audio is loaded, playback starts at the midpoint,
        /// and the timer is started.
        /// </summary>
        private async void PlayPreview(string songStoreId)
        {
            lock (previewLock)
            {
                if (!CanPlayPreview)
                {
                    if (playingPreview == songStoreId)
                    {
                        playPreviewCancel.Cancel();
                        endTimer.Stop();
                        OnPreviewTimeUp(null, null);
                    }

                    return;
                }

                CanPlayPreview = false;
                playPreviewCancel = new CancellationTokenSource();
            }

            // Stops any audio left over before loading the new preview; playingPreview is set
            // again only when the id is found below.
            CrossSimpleAudioPlayer.Current.Stop();
            playingPreview = String.Empty;

            List<Content> content = await contentService.GetContent(
                    ContentTypes.WorkoutTypes.Moonboxer,
                    forceDownload: false,
                    tablet: Device.Idiom == TargetIdiom.Tablet).ConfigureAwait(false);

            Content songSelection = null;
            foreach (Content track in content)
            {
                if (track.Id == songStoreId)
                {
                    songSelection = track;
                    playingPreview = songStoreId;
                    track.PreviewColor = enabledPreview;
                    track.PreviewImage = ImageResourceString.GetStringFor(@"Images.Playback.PauseButton.svg");

                    continue;
                }

                track.PreviewColor = disabledPreview;
                track.PreviewImage = ImageResourceString.GetStringFor(@"Images.Playback.PlayButton.svg");
            }

            // Any failure while loading the audio resets all tracks and frees the slot through
            // OnPreviewTimeUp.
            try
            {
                var player = CrossSimpleAudioPlayer.Current;
                var audio = await songSelection.GetAudio();

                await OGGtoWAVConverter.PlatformLoad(player, audio);

                SongSelection selection = new SongSelection { Track = songSelection, Difficulty = userService?.Preferences?.LastDifficulty ?? 0 };
                AnalyticsClient.StartedSongPreview(selection);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                OnPreviewTimeUp(null, null);

                return;
            }

            // Starts the preview halfway through; a 200 second track starts at 100 seconds.
            CrossSimpleAudioPlayer.Current.Seek(CrossSimpleAudioPlayer.Current.Duration / 2.0);

            // Checked under the lock because a second tap or leaving the page may have cancelled
            // the preview during the awaits; in that case the reset has already run and playback
            // must not start.
            lock (previewLock)
            {
                if (playPreviewCancel.IsCancellationRequested)
                {
                    return;
                }

                CrossSimpleAudioPlayer.Current.Play();

                // Removing before adding keeps exactly one handler attached across repeated
                // previews.
                endTimer.Elapsed -= OnPreviewTimeUp;
                endTimer.Elapsed += OnPreviewTimeUp;
                endTimer.AutoReset = false;
                endTimer.Start();
            }
        }

        /// <summary>
        /// Runs from the timer, from a repeated tap, on page exit or after a load error. It stops
        /// audio, gives every track the play icon and enabled colour, and only then frees the slot
        /// so a new preview cannot start mid-reset.
        /// </summary>
        private async void OnPreviewTimeUp(object sender, EventArgs args)
        {
            CrossSimpleAudioPlayer.Current.Stop();
            playingPreview = String.Empty;

            List<Content> content = await contentService.GetContent(
                    ContentTypes.WorkoutTypes.Moonboxer,
                    forceDownload: false,
                    tablet: Device.Idiom == TargetIdiom.Tablet).ConfigureAwait(false);

            foreach (Content track in content)
            {
                track.PreviewColor = enabledPreview;
                track.PreviewImage = ImageResourceString.GetStringFor(@"Images.Playback.PlayButton.svg");
            }

            lock (previewLock)
            {
                CanPlayPreview = true;
            }
        }

        /// <summary>
        /// The flag is tested and set under filterButtonLock so only the first tap navigates; the
        /// full unfiltered list is passed to the filters page.
        /// </summary>
        async Task FilterButtonHit()
        {
            lock (filterButtonLock)
            {
                if (filterButtonHit)
                {
                    return;
                }

                filterButtonHit = true;
            }

            NavigationParameters parameters = new NavigationParameters
            {
                { "workouts", unmodifiedWorkoutList }
            };

            await NavigateAsync("Filters", parameters);
        }

        /// <summary>
        /// With no selection the button returns to its disabled "Add Tracks" state. Otherwise
        /// lengths are summed into a temporary Content; two tracks of 180 and 240 seconds give 420
        /// seconds and "Play 2 Tracks".
        /// </summary>
        private void UpdatePlayButton()
        {
            if (ContentSelection.SelectedSongs.Count() == 0)
            {
                SelectionTime = "00:00";
                ContinueText = "Add Tracks";
                ContinueColor = textDarkDisabled;
                ShowClearButton = false;

                return;
            }

            Content songLength = new Content();
            foreach (var song in ContentSelection.SelectedSongs)
            {
                songLength.LengthSeconds += song.Track.LengthSeconds;
            }

            SelectionTime = TimeDisplay.SecondsToClockString(songLength.LengthSeconds);
            ContinueText = ContentSelection.SelectedSongs.Count() == 1 ? "Play 1 Track" : "Play " + ContentSelection.SelectedSongs.Count() + " Tracks";
            ContinueColor = selectedColor;
            ShowClearButton = true;

            return;
        }

        /// <summary>
        /// Toggles the track: GetIndex returning -1 means it is not selected yet, so it is added
        /// and coloured as selected; otherwise it is removed at that index and coloured as
        /// unselected. The UI update is awaited before the button is recomputed, and the analytics
        /// flag is true for a removal.
        /// </summary>
        private async void SelectSong(Content refTrack)
        {
            try
            {
                var alreadyIn = ContentSelection.GetIndex(refTrack);

                if (alreadyIn == -1)
                {
                    ContentSelection.Add(new SongSelection() { Track = refTrack });
                    refTrack.SongTitleColor = selectedColor;
                    refTrack.SongArtistColor = selectedColor;
                    refTrack.SongTimePillColor = selectedColor;
                    refTrack.IsSelected = true;
                }
                else
                {
                    ContentSelection.RemoveAt(alreadyIn);
                    refTrack.SongTitleColor = unselectedTitleColor;
                    refTrack.SongArtistColor = unselectedArtistColor;
                    refTrack.SongTimePillColor = unselectedTimePillColor;
                    refTrack.IsSelected = false;
                }

                await GalnovikViewModelBase.UpdateUI();
                UpdatePlayButton();

                AnalyticsClient.TrackSelected(ContentSelection.SelectedSongs, SelectionTime, alreadyIn != -1);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Does nothing without a selection; the analytics event is sent after the navigation call
        /// completes.
        /// </summary>
        public async Task Advance()
        {
            if (ContentSelection.SelectedSongs.Count() == 0)
            {
                return;
            }

            await NavigateAsync("DifficultySelect");

            AnalyticsClient.PlayTracksHit(ContentSelection.SelectedSongs, SelectionTime);
        }

        /// <summary>
        /// Each selected track's colours and flag are reset before the selection is cleared, since
        /// afterwards the tracks can no longer be reached through it. The analytics call receives
        /// the now empty selection.
        /// </summary>
        public async void ClearSelectedSongs()
        {
            foreach (var song in ContentSelection.SelectedSongs)
            {
                song.Track.SongTitleColor = unselectedTitleColor;
                song.Track.SongArtistColor = unselectedArtistColor;
                song.Track.SongTimePillColor = unselectedTimePillColor;
                song.Track.IsSelected = false;
            }

            ContentSelection.Clear();

            await GalnovikViewModelBase.UpdateUI();
            UpdatePlayButton();

            AnalyticsClient.TracksCleared(ContentSelection.SelectedSongs, SelectionTime);
        }

        /// <summary>
        /// Filter chips are bound as object, so the value is matched to the typed RemoveFilter
        /// overloads; values of any other type are ignored.
        /// </summary>
        public void RemoveFilter(object filter)
        {
            switch (filter)
            {
                case ContentFilter<Content> contentFilter:
                    FilterService.RemoveFilter(contentFilter);
                    return;
                case HistoryFilter<ResultEntry> historyFilter:
                    FilterService.RemoveFilter(historyFilter);
                    return;
            }
        }

        /// <summary>
        /// Handles both filter and sorting change events and is also called directly. It filters
        /// the full list, sorts the result, recolours every visible track from the current
        /// selection, and assigns Songs only when the list differs from the bound one; recolouring
        /// happens on the same objects either way.
        /// </summary>
        private void UpdateFilters(object sender, EventArgs args)
        {
            ActiveFilters = new List<object>(FilterService.ActiveContentFilters);
            filteredWorkouts = FilterService.GetContentFromFilters(unmodifiedWorkoutList);

            var songs = filteredWorkouts == null ? unmodifiedWorkoutList : filteredWorkouts;
            songs = SortingService.ApplySort(songs).ToList();

            bool refreshCards = Songs.SameList(songs) == false;
            List<Content> contents = new List<Content>();

            foreach(Content track in songs)
            {
                if (ContentSelection.Contains(track))
                {
                    track.SongTitleColor = selectedColor;
                    track.SongArtistColor = selectedColor;
                    track.SongTimePillColor = selectedColor;
                    track.IsSelected = true;
                }
                else
                {
                    track.SongTitleColor = unselectedTitleColor;
                    track.SongArtistColor = unselectedArtistColor;
                    track.SongTimePillColor = unselectedTimePillColor;
                    track.IsSelected = false;
                }

                if (refreshCards)
                {
                    contents.Add(track);
                }
            }

            if (refreshCards)
            {
                Songs = contents;
            }

            UpdatePlayButton();
        }

        /// <summary>
        /// The analytics call receives the new value first and the current value second, before the
        /// preference is flipped. The preference is then toggled and the other layout page is
        /// opened.
        /// </summary>
        private async Task ChangeLayout()
        {
            AnalyticsClient.SettingChanged(!userService.Preferences.UseListTrackSelectLayout, userService.Preferences.UseListTrackSelectLayout, nameof(AppPreferences.UseListTrackSelectLayout));
            if (userService.Preferences.UseListTrackSelectLayout)
            {
                userService.Preferences.UseListTrackSelectLayout = false;
                await NavigateAsync("TrackSelectGrid", null, false, 5000, false, true);
            }
            else
            {
                userService.Preferences.UseListTrackSelectLayout = true;
                await NavigateAsync("TrackSelect", null, false, 5000, false, true);
            }

        }

        /// <summary>
        /// Stores the sort function name for the current game type; OnNavigatedTo reads it back
        /// with TryParseSortingMethod on the next visit.
        /// </summary>
        private void SetSortingOption(object sender, EventArgs args)
        {
            userService.Preferences.SetSortingOption(PlaybackService.gameType, SortingService.SortingMethod.SortFunction.ToString());
        }
    }
}
