/*
 * Code-behind for a compiled XAML page deriving from TopBarPageBase; it only loads its markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Calibration : Controls.TopBarPageBase
    {
        public Calibration()
        {
            // Builds the XAML-declared elements, so named controls exist only after this call.
            InitializeComponent();
        }
    }
}
