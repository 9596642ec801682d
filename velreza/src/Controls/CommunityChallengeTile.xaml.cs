/*
 * A tile control that copies each bindable property onto the child elements built by
 * InitializeComponent: an image, a days-left number and caption, a checkmark, a progress ring and
 * a button. Every property has a static change callback that casts the bindable object to the tile
 * and updates those children directly. The callbacks share state. EndAt and Results both set the
 * visibility of the days-left labels. ChallengeType and Results both drive the progress ring.
 * Whichever of these properties is set last decides what shows, so the order in which bindings
 * apply affects the result.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using velreza.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Galnovik.Services.User;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CommunityChallengeTile : AbsoluteLayout
    {
        public static BindableProperty ImageProperty =
            BindableProperty.Create(nameof(Image), typeof(ImageSource), typeof(CommunityChallengeTile), null,
                BindingMode.OneWay, propertyChanged: ImagePropertyChanged);

        public ImageSource Image { get => (ImageSource) GetValue(ImageProperty); set => SetValue(ImageProperty, value); }

        /// <summary>
        /// Runs only when the value changes, and passes the new source straight to the inner image.
        /// A null value clears the image.
        /// </summary>
        private static void ImagePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tile = bindable as CommunityChallengeTile;
            if (tile != null)
            {
                tile.image.Source = (ImageSource) newValue;
            }
        }

        public static BindableProperty EndAtProperty = BindableProperty.Create(nameof(EndAt), typeof(DateTime?), typeof(CommunityChallengeTile), null,
            BindingMode.OneWay, propertyChanged: EndAtPropertyChanged);

        public DateTime? EndAt { get => (DateTime?) GetValue(EndAtProperty); set => SetValue(EndAtProperty, value); }

        private static void EndAtPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tile = bindable as CommunityChallengeTile;
            if (tile != null)
            {
                var endAt = (DateTime?)newValue;
                if (endAt.HasValue)
                {
                    // Uses DateTime.UtcNow, so EndAt is read as UTC. The text is worked out only
                    // when EndAt itself changes.
                    var timeLeft = endAt.Value - DateTime.UtcNow;
                    // Under one whole day, the tile counts hours instead. For example, 2 days 5
                    // hours shows "2" with "DAYS LEFT", and 40 minutes shows "<1" with "HOUR
                    // LEFT". If EndAt is already past, Days is not above zero, so the hours branch
                    // runs. For example, -3 hours gives "-3" with "HOURS LEFT".
                    if (timeLeft.Days < 1)
                    {
                        switch (timeLeft.Hours)
                        {
                            case 0:
                                tile.daysLeftNumber.Text = "<1";
                                tile.daysLeftLabel.Text = "HOUR LEFT";
                                break;
                            case 1:
                                tile.daysLeftNumber.Text = "1";
                                tile.daysLeftLabel.Text = "HOUR LEFT";
                                break;
                            default:
                                tile.daysLeftNumber.Text = timeLeft.Hours.ToString();
                                tile.daysLeftLabel.Text = "HOURS LEFT";
                                break;
                        }
                    }
                    else
                    {
                        tile.daysLeftNumber.Text = timeLeft.Days.ToString();
                        tile.daysLeftLabel.Text = timeLeft.Days == 1 ? "DAY LEFT" : "DAYS LEFT"; 
                    }

                    // This shows the labels whenever EndAt has a value, even if Results has
                    // already marked the challenge complete and hidden them.
                    tile.daysLeftLabel.IsVisible = true;
                    tile.daysLeftNumber.IsVisible = true;
                }
                else
                {
                    tile.daysLeftLabel.IsVisible = false;
                    tile.daysLeftNumber.IsVisible = false;
                }
            }
        }

        public static BindableProperty ResultsProperty = BindableProperty.Create(nameof(Results), typeof(List<CommunityChallengeResult>),
            typeof(CommunityChallengeTile), null,
            BindingMode.OneWay, propertyChanged: ResultsPropertyChanged);

        public List<CommunityChallengeResult> Results { get => (List<CommunityChallengeResult>)GetValue(ResultsProperty); set => SetValue(ResultsProperty, value); }

        private static void ResultsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tile = bindable as CommunityChallengeTile;
            if (tile != null)
            {
                var results = (List<CommunityChallengeResult>) newValue;
                // Only the first result is checked. percentComplete is nullable, so a null value
                // compares unequal to 100 and counts as not completed.
                var completed = results != null && results.Count > 0 && results[0].percentComplete == 100;
                // The countdown hides when the challenge is complete or when there is no end date,
                // and the checkmark takes its place.
                tile.daysLeftLabel.IsVisible = !completed && tile.EndAt != null;
                tile.daysLeftNumber.IsVisible = !completed && tile.EndAt != null;
                tile.checkmark.IsVisible = completed;
                // The ring is fed only for challenge type id 2, the same type that
                // ChallengeTypePropertyChanged makes visible. A result with no percentComplete
                // leaves the current progress unchanged.
                if (tile.ChallengeType != null && tile.ChallengeType.id.HasValue && tile.ChallengeType.id.Value == 2 && results != null && results.Count > 0 
                    && results[0].percentComplete.HasValue)
                {
                    tile.progressRing.Progress = results[0].percentComplete;
                }
            }
        }

        public static BindableProperty ChallengeTypeProperty = BindableProperty.Create(nameof(ChallengeType),
            typeof(CommunityChallengeType),
            typeof(CommunityChallengeTile), null,
            BindingMode.OneWay, propertyChanged: ChallengeTypePropertyChanged);

        public CommunityChallengeType ChallengeType { get => (CommunityChallengeType)GetValue(ChallengeTypeProperty); set => SetValue(ChallengeTypeProperty, value); }

        private static void ChallengeTypePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tile = bindable as CommunityChallengeTile;
            if (tile != null)
            {
                var challengeType = (CommunityChallengeType) newValue;
                // A null type gives a null id, which is not equal to 2, so the ring is hidden.
                if (challengeType?.id == 2)
                {
                    tile.progressRing.IsVisible = true;
                    // The ring is set to 0 only when there are no results yet. When results are
                    // already present, it keeps whatever progress it already had.
                    if (tile.Results == null || tile.Results.Count == 0)
                        tile.progressRing.Progress = 0;
                }
                else
                {
                    tile.progressRing.IsVisible = false;
                    // Progress is nullable here. Resetting it to null means a later switch back to
                    // type 2 starts again from the results check.
                    tile.progressRing.Progress = null;
                }
            }
        }

        public static BindableProperty CommandProperty = BindableProperty.Create(nameof(Command),
            typeof(ICommand),
            typeof(CommunityChallengeTile), null,
            BindingMode.OneWay, propertyChanged: CommandPropertyChanged);

        public ICommand Command {
            get => (ICommand) GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        /// <summary>
        /// Forwards the command to the inner button, which is where the tap is handled.
        /// </summary>
        private static void CommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tile = bindable as CommunityChallengeTile;
            if (tile != null)
            {
                tile.button.Command = (ICommand)newValue;
            }
        }

        public static BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter),
            typeof(CommunityChallenge),
            typeof(CommunityChallengeTile), null,
            BindingMode.OneWay, propertyChanged: CommandParameterPropertyChanged);

        public CommunityChallenge CommandParameter
        {
            get => (CommunityChallenge)GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        /// <summary>
        /// Forwards the parameter to the inner button. The parameter is typed as
        /// CommunityChallenge, so the command receives the challenge the tile represents.
        /// </summary>
        private static void CommandParameterPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var tile = bindable as CommunityChallengeTile;
            if (tile != null)
            {
                tile.button.CommandParameter = (CommunityChallenge)newValue;
            }
        }
        public CommunityChallengeTile ()
		{
			InitializeComponent ();
            // Gives the checkmark its image once, at construction. After that, only
            // ResultsPropertyChanged changes whether it is visible.
            checkmark.Source = ImageSource.FromFile(LBImage.Get("Challenges.ShadowCheck.png"));
        }
	}
}
