/*
 * Page whose layout comes from its XAML, compiled at build time, built on TopBarPageBase.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using velreza.Controls;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CropProfilePicture : TopBarPageBase
    {
        public CropProfilePicture()
        {
            // Builds the XAML layout; elements named in the XAML stay null until this runs.
            InitializeComponent();
        }
    }
}
