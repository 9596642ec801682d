/*
 * Xamarin.Forms page code-behind that only builds its compiled XAML layout.
 */
using velreza.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class UserSelect : GalnovikPageBase
	{
		public UserSelect()
		{
			// Creates the controls declared in XAML; without it the page stays empty.
			InitializeComponent();
		}
	}
}
