/*
 * Loads the XAML-defined page, then sizes the track list footer by device type.
 */
using velreza.Controls;
using Xamarin.Forms;

namespace velreza.Views
{
	public partial class TrackSelect : TopBarPageBase
	{
		public TrackSelect()
		{
			// Must run first: trackListFooter is only available after the XAML is loaded.
			InitializeComponent();

			if (Device.Idiom == TargetIdiom.Tablet)
			{
				trackListFooter.HeightRequest = 249;
			}
			else
			{
				// Phones, desktops and any other non-tablet idiom get the shorter footer.
				trackListFooter.HeightRequest = 166;
			}
		}
	}
}
