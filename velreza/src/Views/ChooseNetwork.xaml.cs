/*
 * Code-behind page deriving from TopBarPageBase whose constructor loads its XAML layout.
 */
using velreza.Controls;

namespace velreza.Views
{
    public partial class ChooseNetwork : TopBarPageBase
	{
		public ChooseNetwork()
		{
			// Builds the XAML-declared elements; named controls are null before this call.
			InitializeComponent();
		}
	}
}
