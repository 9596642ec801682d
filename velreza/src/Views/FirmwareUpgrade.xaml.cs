/*
 * Page code-behind derived from TopBarPageBase; its XAML is compiled at build time.
 */
using velreza.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FirmwareUpgrade : TopBarPageBase
    {
        /// <summary>
        /// InitializeComponent builds the page's controls from that XAML.
        /// </summary>
        public FirmwareUpgrade() { InitializeComponent(); }
    }
}
