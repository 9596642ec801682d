/*
 * Page whose constructor only loads the layout declared in its compiled XAML.
 */
using velreza.ViewModels;

using velreza.Controls;

using Xamarin.Forms.Xaml;

namespace velreza.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Login : TopBarPageBase
    {
		public Login()
		{
			// Builds the XAML-declared controls, so this call must come first.
			InitializeComponent();
		}
	}
}
