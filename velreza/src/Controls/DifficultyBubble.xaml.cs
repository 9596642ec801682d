/*
 * Shows a difficulty level as a word beside a coloured circle. Changes to Difficulty and to
 * WorkoutType both go through one handler, which maps levels 0 to 3 to a word and a colour and
 * blanks the display for anything else. On tablets the circle's requested size is scaled up by
 * half.
 */
using velreza.Infrastructure;
using Galnovik.Services.Content;
using Galnovik.XamarinForms.Themes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DifficultyBubble : StackLayout
    {
        /// <summary>
        /// Defaults to null, which the change handler treats as having no level to show.
        /// </summary>
        public static BindableProperty DifficultyProperty =
            BindableProperty.Create("Difficulty",
                typeof(int?),
                typeof(DifficultyBubble),
            defaultValue: null,
                BindingMode.OneWay,
                propertyChanged: DifficultyPropertyChanged);

        /// <summary>
        /// Unknown is the default and means the word comes from the current song's track workout
        /// type, falling back to Core.
        /// </summary>
        public static BindableProperty WorkoutTypeProperty =
	        BindableProperty.Create("WorkoutType",
		        typeof(ContentTypes.WorkoutTypes),
		        typeof(DifficultyBubble),
		        ContentTypes.WorkoutTypes.Unknown,
		        BindingMode.OneWay,
		        propertyChanged: WorkoutTypePropertyChanged);

		public int? Difficulty
        {
            get => (int?) GetValue(DifficultyProperty);
            set => SetValue(DifficultyProperty, value);
        }

        private static void DifficultyPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var bubble = (DifficultyBubble)bindable;

            if (bubble != null)
            {
                if (newValue is int value && value >= 0 && value <= 3)
                {
	                // Example: a value of 2 with WorkoutType Unknown and no current song or track
	                // picks its word as a Core workout.
	                bubble.difficultyText.Text = ContentSelection.WordFromDifficulty(value, bubble.WorkoutType == ContentTypes.WorkoutTypes.Unknown ? ContentSelection.CurrentSong?.Track?.WorkoutType ?? ContentTypes.WorkoutTypes.Core : bubble.WorkoutType);
					bubble.difficultyCircle.BackgroundColor = DarkTheme.ColorFromDifficulty(value);					
				}
                else
                {
                    // Null, non-int or out-of-range values such as -1 or 4 clear the word and make
                    // the circle transparent.
                    bubble.difficultyText.Text = string.Empty;
                    bubble.difficultyCircle.BackgroundColor = Color.Transparent;
                }
            }
        }

        public ContentTypes.WorkoutTypes WorkoutType
        {
	        get => (ContentTypes.WorkoutTypes)GetValue(WorkoutTypeProperty);
	        set => SetValue(WorkoutTypeProperty, value);
		}

        private static void WorkoutTypePropertyChanged(BindableObject bindable, object oldValue, object newValue)
	    {
		    var bubble = (DifficultyBubble)bindable;

		    if (bubble != null)
		    {
			    // Replays the current Difficulty so the word is recomputed for the new workout
			    // type.
			    DifficultyPropertyChanged(bubble, bubble.Difficulty, bubble.Difficulty);
		    }
	    }

		public DifficultyBubble()
        {
            InitializeComponent();

			var idiom = Device.Idiom;

			if (idiom == TargetIdiom.Tablet)
            {
                // Scales whatever size the XAML requested, so a request of 20 becomes 30.
                difficultyCircle.WidthRequest *= 1.5;
                difficultyCircle.HeightRequest *= 1.5;
            }
        }
    }
}
