/*
 * Builds a page from its compiled XAML markup, on top of GalnovikPageBase.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginError : Controls.GalnovikPageBase
    {
        public LoginError()
        {
            // Creates the controls declared in the XAML; without this call the page shows nothing.
            InitializeComponent();
        }
    }
}
