/*
 * Code-behind for a page derived from TopBarPageBase, adding nothing beyond loading its XAML
 * layout.
 */
using velreza.Controls;
using velreza.ViewModels;
using Galnovik.Services.Gameplay;
using Galnovik.Services.HeadUnit;
using Prism.Navigation;
using Serilog;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
	public partial class GOConnect : TopBarPageBase
	{
		public GOConnect()
		{
			// Builds the controls declared in XAML, so any named elements stay null until this
			// runs.
			InitializeComponent();
		}
	}
}
