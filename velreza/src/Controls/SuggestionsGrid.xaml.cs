/*
 * A flex layout whose children come from its XAML and which drops its last child when
 * SuggestedWorkoutCount is set to 1. Only that value has any effect, and setting the count again
 * or to another value never restores a removed child.
 */
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SuggestionsGrid : FlexLayout
    {
        public static BindableProperty SuggestedWorkoutCountProperty = BindableProperty.Create(nameof(SuggestedWorkoutCount), typeof(int), typeof(SuggestionsGrid), 0, BindingMode.TwoWay,  propertyChanged: SuggestedWorkoutCountPropertyChanged);

        public SuggestionsGrid()
        {
            InitializeComponent();
        }

        public int SuggestedWorkoutCount
        { 
            get { return (int)GetValue(SuggestedWorkoutCountProperty); }
            set { SetValue(SuggestedWorkoutCountProperty, value); } 
        }

        private static void SuggestedWorkoutCountPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var suggestionsGrid = (SuggestionsGrid) bindable;
            // newValue and oldValue are boxed ints, so != compares references, not values; the
            // value == 1 and child count checks are what decide.
            if (suggestionsGrid != null && newValue != oldValue && newValue is int value && value == 1 && suggestionsGrid.Children.Count > 1)
            {
                // Removes one child per change to 1, and only when at least two remain, so the
                // layout never loses its last child this way.
                suggestionsGrid.Children.RemoveAt(suggestionsGrid.Children.Count - 1);
            }
        }        
    }
}
