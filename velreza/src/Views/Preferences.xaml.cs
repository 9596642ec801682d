using Galnovik.Api.Client;
using Galnovik.Api.Models.Workouts;
using velreza.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
  public partial class Preferences : TopBarPageBase
  {
    public Preferences()
    {
      // Must run before the device check, because pairGrid and its RowDefinitions come from the
      // XAML and are unset until this call.
      InitializeComponent();
      
      if (ApiClientBase.DeviceType == DeviceType.Corin)
      {
        // Reduce the height of the Preferences screen on the Corin devices (and increase the height of
        // the Pair Button) in order to make the Debug Menu button visible on the
        // Preferences screen on the Corin iPad Air 9.7" and iPad Mini 8.3"
        pairGrid.RowDefinitions[0].Height=0;
        // Row indexes assume the XAML grid keeps at least three rows.
        pairGrid.RowDefinitions[2].Height = 24;
      }
    }
  }
}
