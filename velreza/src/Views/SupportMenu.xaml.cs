/*
 * Code-behind for a Xamarin.Forms page that derives from TopBarPageBase.
 */
using velreza.ViewModels;
using velreza.Controls;
using Xamarin.Forms;

namespace velreza.Views
{
    public partial class SupportMenu : TopBarPageBase
    {
        public SupportMenu()
        {
            // Builds the controls declared in the paired XAML file.
            InitializeComponent();
        }
    }
}
