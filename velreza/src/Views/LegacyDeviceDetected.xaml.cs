/*
 * Code-behind for a page whose visible content is declared in XAML and compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Lottie.Forms;

using velreza.Controls;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LegacyDeviceDetected : GalnovikPageBase
    {
        #region Constructors

        public LegacyDeviceDetected()
        {
            // Builds the XAML-declared controls; named elements stay null until this call runs.
            InitializeComponent();
        }
        #endregion
    }
}
