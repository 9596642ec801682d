/*
 * Code-behind for a compiled-XAML page derived from TopBarPageBase, whose constructor just loads
 * its markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using velreza.ViewModels;
using Galnovik.Services.User;
using velreza.Controls;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PublicProfile : TopBarPageBase
    {
        public PublicProfile()
        {
            // Builds the controls declared in the XAML; named elements stay null until this
            // returns.
            InitializeComponent();
        }
    }
}
