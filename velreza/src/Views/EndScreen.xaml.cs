/*
 * Page deriving from TopBarPageBase whose constructor only loads its XAML-defined content.
 */
using velreza.Controls;
using ReactiveUI;
using Xamarin.Forms;

namespace velreza.Views
{
    public partial class EndScreen : TopBarPageBase
    {
        public EndScreen()
        {
            InitializeComponent();
        }
    }
}
