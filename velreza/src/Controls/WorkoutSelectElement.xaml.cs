/*
 * List cell whose layout comes from XAML, loaded by InitializeComponent.
 */
using Xamarin.Forms;

namespace velreza.Controls
{
    public partial class WorkoutSelectElement : ViewCell
    {
        public WorkoutSelectElement()
        {
            InitializeComponent();
        }
    }
}
