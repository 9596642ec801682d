/*
 * Declares the bindable properties of the ChallengeCard frame: each is a static BindableProperty
 * registered against ChallengeCard and paired with an instance property whose getter and setter
 * only forward to GetValue and SetValue. Because of that forwarding, a value set from XAML, from a
 * binding or from code lands in the same store and raises the same propertyChanged callback named
 * at registration. Each registration fixes a property's name, type and default. Adding a property
 * takes a field, a wrapper and the callback it names.
 */
using System;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ImageEdit = Plugin.ImageEdit.CoreImageEditor;
using Galnovik.XamarinForms.Components;
using Color = Xamarin.Forms.Color;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChallengeCard: Frame
    {
        /// <summary>
        /// Completed defaults to false, so the (bool) cast in its getter never meets null on an
        /// unset card. Xamarin.Forms raises the propertyChanged callback only when the stored value
        /// actually changes, so setting the same value twice does not run it again.
        /// </summary>
        public static BindableProperty CompletedProperty = BindableProperty.Create(nameof(Completed), typeof(bool), typeof(ChallengeCard), false, propertyChanged: CompletedPropertyChanged);
        /// <summary>
        /// The default is null rather than 0, so an unset id can be told apart from a real id of 0,
        /// and the (int?) cast in the getter accepts it.
        /// </summary>
        public static BindableProperty ChallengeIdProperty = BindableProperty.Create(nameof(ChallengeId), typeof(int?), typeof(ChallengeCard), null, propertyChanged: ChallengeIdPropertyChanged);
        /// <summary>
        /// Typed bool? so the value has three states: true, false, and null for "never set".
        /// </summary>
        public static BindableProperty ChallengedIsWinnerProperty = BindableProperty.Create(nameof(ChallengedIsWinner), typeof(bool?), typeof(ChallengeCard), null, propertyChanged: ChallengedIsWinnerPropertyChanged);
        public static BindableProperty AlbumArtProperty = BindableProperty.Create(nameof(AlbumArt), typeof(ImageSource), typeof(ChallengeCard), null, propertyChanged: AlbumArtPropertyChanged);
        /// <summary>
        /// String properties default to string.Empty, so an untouched card reads "" rather than
        /// null. Setting null explicitly still stores null, so readers of these getters cannot
        /// assume a non-null string.
        /// </summary>
        public static BindableProperty WorkoutTitleProperty = BindableProperty.Create(nameof(WorkoutTitle), typeof(string), typeof(ChallengeCard), string.Empty, propertyChanged: WorkoutTitlePropertyChanged);
        public static BindableProperty WorkoutArtistProperty = BindableProperty.Create(nameof(WorkoutArtist), typeof(string), typeof(ChallengeCard), string.Empty, propertyChanged: WorkoutArtistPropertyChanged);
        
        /// <summary>
        /// Image properties default to null, which the ImageSource cast in the getter passes
        /// through unchanged.
        /// </summary>
        public static BindableProperty ChallengerProfilePictureProperty = BindableProperty.Create(nameof(ChallengerProfilePicture), typeof(ImageSource), typeof(ChallengeCard), null, propertyChanged: ChallengerProfilePicturePropertyChanged);
        public static BindableProperty ChallengedProfilePictureProperty = BindableProperty.Create(nameof(ChallengedProfilePicture), typeof(ImageSource), typeof(ChallengeCard), null, propertyChanged: ChallengedProfilePicturePropertyChanged);
        public static BindableProperty ChallengerUsernameProperty = BindableProperty.Create(nameof(ChallengerUsername), typeof(string), typeof(ChallengeCard), string.Empty, propertyChanged: ChallengerUsernamePropertyChanged);
        public static BindableProperty ChallengedUsernameProperty = BindableProperty.Create(nameof(ChallengedUsername), typeof(string), typeof(ChallengeCard), string.Empty, propertyChanged: ChallengedUsernamePropertyChanged);
        public static BindableProperty LocationProperty = BindableProperty.Create(nameof(Location), typeof(string), typeof(ChallengeCard), string.Empty, propertyChanged: LocationPropertyChanged);
        /// <summary>
        /// Scores are int? so that a missing score (null) stays distinct from a score of 0.
        /// </summary>
        public static BindableProperty ChallengerScoreProperty = BindableProperty.Create(nameof(ChallengerScore), typeof(int?), typeof(ChallengeCard), null, propertyChanged: ChallengerScorePropertyChanged);
        public static BindableProperty ChallengedScoreProperty = BindableProperty.Create(nameof(ChallengedScore), typeof(int?), typeof(ChallengeCard), null, propertyChanged: ChallengedScorePropertyChanged);
        
        /// <summary>
        /// IsNew is a plain bool with default false, so like Completed its getter cast is always
        /// safe.
        /// </summary>
        public static BindableProperty IsNewProperty = BindableProperty.Create(nameof(IsNew), typeof(bool), typeof(ChallengeCard), false, propertyChanged: IsNewPropertyChanged);
        public static BindableProperty DifficultyProperty = BindableProperty.Create(nameof(Difficulty), typeof(int?), typeof(ChallengeCard), null, propertyChanged: DifficultyPropertyChanged);
        public static BindableProperty ContentTypeProperty = BindableProperty.Create(nameof(ContentType), typeof(string), typeof(ChallengeCard), string.Empty, propertyChanged: ContentTypePropertyChanged);
        /// <summary>
        /// DaysLeft stores a TimeSpan, not a whole-number count. For example, a span of 1.12:00:00
        /// is kept as is, and any rounding to days is left to whoever reads it.
        /// </summary>
        public static BindableProperty DaysLeftProperty = BindableProperty.Create(nameof(DaysLeft), typeof(TimeSpan?), typeof(ChallengeCard), null, propertyChanged: DaysLeftPropertyChanged);

        /// <summary>
        /// Command properties default to null, so a card with no bound command holds null for it.
        /// Replacing a command with a different instance raises its callback.
        /// </summary>
        public static BindableProperty DeclineCommandProperty = BindableProperty.Create(nameof(DeclineCommand), typeof(ICommand), typeof(ChallengeCard), null, propertyChanged: DeclineCommandPropertyChanged);
        public static BindableProperty ViewMatchCommandProperty = BindableProperty.Create(nameof(ViewMatchCommand), typeof(ICommand), typeof(ChallengeCard), null, propertyChanged: ViewMatchCommandPropertyChanged);
        public static BindableProperty ViewResultCommandProperty = BindableProperty.Create(nameof(ViewResultCommand), typeof(ICommand), typeof(ChallengeCard), null, propertyChanged: ViewResultCommandPropertyChanged);
        
        /// <summary>
        /// CompletedDate is nullable with a null default, independent of the Completed flag. The
        /// two are stored separately, and nothing here keeps them in step.
        /// </summary>
        public static BindableProperty CompletedDateProperty = BindableProperty.Create(nameof(CompletedDate), typeof(DateTime?), typeof(ChallengeCard), null, propertyChanged: CompletedDatePropertyChanged);
        
        /// <summary>
        /// Each wrapper passes nameof of itself at registration. XAML finds the bindable property
        /// through the field named with the wrapper's name plus "Property", so renaming one side
        /// means renaming the other.
        /// </summary>
        public bool Completed
        {
            get => (bool)GetValue(CompletedProperty);
            set => SetValue(CompletedProperty, value);
        }
        
        public int? ChallengeId
        {
            get => (int?)GetValue(ChallengeIdProperty);
            set => SetValue(ChallengeIdProperty, value);
        }
        
        /// <summary>
        /// Casting to bool? keeps null intact; casting to bool here would throw on the null
        /// default.
        /// </summary>
        public bool? ChallengedIsWinner
        {
            get => (bool?)GetValue(ChallengedIsWinnerProperty);
            set => SetValue(ChallengedIsWinnerProperty, value);
        }

        public ImageSource AlbumArt
        {
            get => (ImageSource)GetValue(AlbumArtProperty);
            set => SetValue(AlbumArtProperty, value);
        }

        public string WorkoutTitle
        {
            get => (string)GetValue(WorkoutTitleProperty);
            set => SetValue(WorkoutTitleProperty, value);
        }
        
        public string WorkoutArtist
        {
            get => (string)GetValue(WorkoutArtistProperty);
            set => SetValue(WorkoutArtistProperty, value);
        }
        
        public ImageSource ChallengerProfilePicture
        {
            get => (ImageSource)GetValue(ChallengerProfilePictureProperty);
            set => SetValue(ChallengerProfilePictureProperty, value);
        }

        public ImageSource ChallengedProfilePicture
        {
            get => (ImageSource)GetValue(ChallengedProfilePictureProperty);
            set => SetValue(ChallengedProfilePictureProperty, value);
        }

        public string ChallengerUsername
        {
            get => (string)GetValue(ChallengerUsernameProperty);
            set => SetValue(ChallengerUsernameProperty, value);
        }
        
        public string ChallengedUsername
        {
            get => (string)GetValue(ChallengedUsernameProperty);
            set => SetValue(ChallengedUsernameProperty, value);
        }

        public string Location
        {
            get => (string)GetValue(LocationProperty);
            set => SetValue(LocationProperty, value);
        }

        /// <summary>
        /// ChallengerScore and ChallengedScore are stored independently, so one may be null while
        /// the other holds a number.
        /// </summary>
        public int? ChallengerScore
        {
            get => (int?)GetValue(ChallengerScoreProperty);
            set => SetValue(ChallengerScoreProperty, value);
        }
        
        public int? ChallengedScore
        {
            get => (int?)GetValue(ChallengedScoreProperty);
            set => SetValue(ChallengedScoreProperty, value);
        }
        
        public bool IsNew
        {
            get => (bool)GetValue(IsNewProperty);
            set => SetValue(IsNewProperty, value);
        }

        public int? Difficulty
        {
            get => (int?)GetValue(DifficultyProperty);
            set => SetValue(DifficultyProperty, value);
        }
        
        public string ContentType
        {
            get => (string)GetValue(ContentTypeProperty);
            set => SetValue(ContentTypeProperty, value);
        }
        
        /// <summary>
        /// The getter casts to TimeSpan?, which matches the type given at registration. A value of
        /// another type would have been rejected by SetValue before reaching this cast.
        /// </summary>
        public TimeSpan? DaysLeft
        {
            get => (TimeSpan?)GetValue(DaysLeftProperty);
            set => SetValue(DaysLeftProperty, value);
        }

        /// <summary>
        /// These getters return whatever ICommand instance was last set, or null, without checking
        /// it.
        /// </summary>
        public ICommand DeclineCommand
        {
            get => (ICommand)GetValue(DeclineCommandProperty);
            set => SetValue(DeclineCommandProperty, value);
        }
        
        public ICommand ViewMatchCommand
        {
            get => (ICommand)GetValue(ViewMatchCommandProperty);
            set => SetValue(ViewMatchCommandProperty, value);
        }
        
        public ICommand ViewResultCommand
        {
            get => (ICommand)GetValue(ViewResultCommandProperty);
            set => SetValue(ViewResultCommandProperty, value);
        }

        /// <summary>
        /// The last wrapper follows the same pattern: GetValue reads the default null until
        /// SetValue stores a date.
        /// </summary>
        public DateTime? CompletedDate
        {
            get => (DateTime?)GetValue(CompletedDateProperty);
            set => SetValue(CompletedDateProperty, value);
        }
    }
}
