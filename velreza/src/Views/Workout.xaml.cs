/*
 * Shows a bottom-bar workout page and keeps its grid's side padding proportional to the page
 * width.
 */
using velreza.Controls;
using Xamarin.Forms;
namespace velreza.Views
{
    public partial class Workout : BottomBarPage
    {
        private Grid workoutGrid;

        public Workout()
        {
            InitializeComponent();
        }
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Runs on every size change, so 400 units of width gives 16 units of left and right
            // padding and none above or below.
            workoutGrid.Padding = new Thickness(width * 0.04, 0);
        }
    }
}
