/*
 * Page that scrolls its collection view to the first item, unanimated, on creation and whenever
 * the filter chips resize.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkoutSelect : Controls.TopBarPageBase
    {
        public WorkoutSelect()
        {
            InitializeComponent();
            // Group index -1 targets an ungrouped list.
            collectionView.ScrollTo(0, -1, ScrollToPosition.Start, false);
            chipFilter.SizeChanged += (object _, System.EventArgs args) => {
                collectionView.ScrollTo(0, -1, ScrollToPosition.Start, false);
            };
        }
    }
}
