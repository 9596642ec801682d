/*
 * A Xamarin.Forms grid control that shows a finished track's art, name, artist, time, difficulty
 * and an optional favorite star button. Each public property is a bindable property whose change
 * callback copies the new value onto one named child element from the XAML, so the layout holds no
 * state of its own beyond the bindable store. The constructor must run InitializeComponent before
 * anything touches those child fields, and on tablets it enlarges the layout once at creation.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ResultSongInfo : Grid
    {
        /// <summary>
        /// Child elements such as trackArtColumn and trackNameLabel are created by
        /// InitializeComponent, so the tablet scaling below must come after it.
        /// </summary>
        public ResultSongInfo()
        {
            InitializeComponent();

            // The idiom check runs once, so a control built on a tablet keeps its enlarged sizes
            // for its lifetime.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                // GridLength cannot be changed in place, so each size is rebuilt with 1.5 times
                // its value and the same unit type; for example, an absolute width of 80 becomes
                // 120.
                trackArtColumn.Width = new GridLength(1.5 * trackArtColumn.Width.Value, trackArtColumn.Width.GridUnitType);

                trackNameRow.Height = new GridLength(1.5 * trackNameRow.Height.Value, trackNameRow.Height.GridUnitType);
                trackArtistRow.Height = new GridLength(1.5 * trackArtistRow.Height.Value, trackArtistRow.Height.GridUnitType);
                timePillRow.Height = new GridLength(1.5 * timePillRow.Height.Value, timePillRow.Height.GridUnitType);
                durationLabelRow.Height = new GridLength(1.5 * durationLabelRow.Height.Value, durationLabelRow.Height.GridUnitType);
                difficultyRow.Height = new GridLength(1.5 * difficultyRow.Height.Value, difficultyRow.Height.GridUnitType);


                // Only these four labels are enlarged; other text keeps the size the XAML gives
                // it.
                trackNameLabel.FontSize *= 1.5;
                artistLabel.FontSize *= 1.5;
                timeLabel.FontSize *= 1.5;
                durationTextLabel.FontSize *= 1.5;
            }
        }

        /// <summary>
        /// CLR wrapper over the bindable store, so bindings and styles see the same value that code
        /// reads and writes here.
        /// </summary>
        public ImageSource TrackArt
        {
            get => (ImageSource)GetValue(TrackArtProperty);
            set => SetValue(TrackArtProperty, value);
        }

        /// <summary>
        /// Registers the property with no explicit default; the callback fires only when the stored
        /// value actually changes.
        /// </summary>
        public static BindableProperty TrackArtProperty = BindableProperty.Create(
            nameof(TrackArt),
            typeof(ImageSource),
            typeof(ResultSongInfo),
            propertyChanged: TrackArtPropertyChanged
        );

        private static void TrackArtPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // The callback is static and shared by every instance, so it recovers the owning
            // control from the bindable argument and skips anything that is not a ResultSongInfo.
            var me = bindable as ResultSongInfo;
            if (me != null)
            {
                // Forwards the new image straight to the inner image; a null value clears it.
                me.trackArtImage.Source = (ImageSource)newValue;
            }
        }

        public string TrackName
        {
            get => (string)GetValue(TrackNameProperty);
            set => SetValue(TrackNameProperty, value);
        }

        public static BindableProperty TrackNameProperty = BindableProperty.Create(
            nameof(TrackName),
            typeof(string),
            typeof(ResultSongInfo),
            propertyChanged: TrackNamePropertyChanged
        );

        private static void TrackNamePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var me = bindable as ResultSongInfo;

            if (me != null)
            {
                // The label mirrors the property, so setting TrackName to null leaves the label
                // without text.
                me.trackNameLabel.Text = (string)newValue;
            }
        }

        public string TrackArtist
        {
            get => (string)GetValue(TrackArtistProperty);
            set => SetValue(TrackArtistProperty, value);
        }

        public static BindableProperty TrackArtistProperty = BindableProperty.Create(
            nameof(TrackArtist),
            typeof(string),
            typeof(ResultSongInfo),
            propertyChanged: TrackArtistPropertyChanged
        );

        private static void TrackArtistPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var me = bindable as ResultSongInfo;
            if (me != null)
            {
                me.artistLabel.Text = (string)newValue;
            }
        }

        public string TrackTime
        {
            get => (string)GetValue(TrackTimeProperty);
            set => SetValue(TrackTimeProperty, value);
        }

        public static BindableProperty TrackTimeProperty = BindableProperty.Create(
            nameof(TrackTime),
            typeof(string),
            typeof(ResultSongInfo),
            propertyChanged: TrackTimePropertyChanged
        );

        private static void TrackTimePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var me = bindable as ResultSongInfo;
            if (me != null)
            {
                me.timeLabel.Text = (string)newValue;
            }
        }

        public bool HasFavoriteButton
        {
            get => (bool)GetValue(HasFavoriteButtonProperty);
            set => SetValue(HasFavoriteButtonProperty, value);
        }

        /// <summary>
        /// The default of false is only the stored value; because the change callback does not run
        /// for a default, favoriteButton keeps whatever visibility the XAML gives it until this
        /// property is set to true.
        /// </summary>
        public static BindableProperty HasFavoriteButtonProperty = BindableProperty.Create(
            nameof(HasFavoriteButton),
            typeof(bool),
            typeof(ResultSongInfo),
            false,
            propertyChanged: HasFavoriteButtonPropertyChanged
        );

        private static void HasFavoriteButtonPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var me = bindable as ResultSongInfo;
            if (me != null)
            {
                // Unboxing is direct because the property type is bool, so newValue always holds a
                // bool here.
                me.favoriteButton.IsVisible = (bool)newValue;
            }
        }

        public ICommand FavoriteCommand
        {
            get => (ICommand)GetValue(FavoriteCommandProperty);
            set => SetValue(FavoriteCommandProperty, value);
        }

        public static BindableProperty FavoriteCommandProperty = BindableProperty.Create(
            nameof(FavoriteCommand),
            typeof(ICommand),
            typeof(ResultSongInfo),
            propertyChanged: FavoriteCommandPropertyChanged
        );
        
        private static void FavoriteCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var me = bindable as ResultSongInfo;

            if(me != null)
            {
                // Hands the command to the button, which runs it when tapped; a null command
                // leaves the button with nothing to run.
                me.favoriteButton.Command = (ICommand)newValue;
            }
        }

        public bool IsFavorite
        {
            get => (bool)GetValue(IsFavoriteProperty);
            set => SetValue(IsFavoriteProperty, value);
        }

        public static BindableProperty IsFavoriteProperty = BindableProperty.Create(
            nameof(IsFavorite), 
            typeof(bool),
            typeof(ResultSongInfo),
            false,
            propertyChanged: IsFavoritePropertyChanged
        );

        private static void IsFavoritePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var me = bindable as ResultSongInfo;

            if(me != null)
            {
                // Chooses between two embedded image resources: true shows the filled star and
                // false shows the outline star.
                me.favoriteButton.ResourceId = (bool)newValue ? "velreza.Images.Track_Select.StarFilled.svg" : "velreza.Images.Track_Select.Star.svg";
            }
        } 

        public int? Difficulty
        {
            get => (int?)GetValue(DifficultyProperty);
            set => SetValue(DifficultyProperty, value);
        }

        /// <summary>
        /// Nullable int, so a missing difficulty can be passed on as null rather than as a number.
        /// </summary>
        public static BindableProperty DifficultyProperty = BindableProperty.Create(
            nameof(Difficulty),
            typeof(int?),
            typeof(ResultSongInfo),
            propertyChanged: DifficultyPropertyChanged
        );

        private static void DifficultyPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var me = bindable as ResultSongInfo;
            if (me != null)
            {
                // Difficulty and WorkoutType both go to difficultyBubble, which receives them as
                // two separate property sets in whatever order the bindings apply.
                me.difficultyBubble.Difficulty = (int?)newValue;
            }
        }

        public Galnovik.Services.Content.ContentTypes.WorkoutTypes WorkoutType
        {
            get => (Galnovik.Services.Content.ContentTypes.WorkoutTypes)GetValue(WorkoutTypeProperty);
            set => SetValue(WorkoutTypeProperty, value);
        }

        /// <summary>
        /// Defaults to WorkoutTypes.Default; as with the other defaults, difficultyBubble is not
        /// told this value until WorkoutType changes.
        /// </summary>
        public static BindableProperty WorkoutTypeProperty = BindableProperty.Create(
            nameof(WorkoutType),
            typeof(Galnovik.Services.Content.ContentTypes.WorkoutTypes),
            typeof(ResultSongInfo),
            Galnovik.Services.Content.ContentTypes.WorkoutTypes.Default,
            propertyChanged: WorkoutTypePropertyChanged
        );

        private static void WorkoutTypePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var me = bindable as ResultSongInfo;

            if (me != null)
            {
                me.difficultyBubble.WorkoutType = (Galnovik.Services.Content.ContentTypes.WorkoutTypes)newValue;
            }
        }
    }
}
