/*
 * Builds the page's XAML layout and, on Android only, places the progress bar inside a frame and
 * shows that frame.
 */
using velreza.Controls;
using velreza.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Playback_PunchTracks : TopBarPageBase
    {
        public Playback_PunchTracks()
        {
            // Must run first, because it creates the XAML-named elements used below.
            InitializeComponent();
            if (Device.RuntimePlatform == Device.Android)
            {
                androidProgressFrame.Content = progressBar;
                androidProgressFrame.IsVisible = true;
            }

        }
    }
}
