/*
 * Code-behind for a TopBarPageBase page whose constructor only loads its XAML-declared layout.
 */
using System.Reactive.Linq;

using Galnovik.Services;

using velreza.ViewModels;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    public partial class EndScreen_Freestyle : Controls.TopBarPageBase
    {
        public EndScreen_Freestyle()
        {
            // Builds the elements from the paired XAML; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
