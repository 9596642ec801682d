/*
 * Code-behind for a XAML page derived from TopBarPageBase; its constructor only loads the page's
 * markup.
 */
using velreza.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    public partial class GOFirmwareUpgrade : TopBarPageBase
    {
        public GOFirmwareUpgrade()
        {
            InitializeComponent();
        }
    }
}
