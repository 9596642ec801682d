/*
 * Creates a platform video player, adds its view to the page layout, and passes the player to the
 * page's view model.
 */
using velreza.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using velreza.Controls.VideoPlayer;
using velreza.Controls;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Playback_Video : TopBarPageBase
    {
        public Playback_Video()
        {
            InitializeComponent();
            
            // This must follow InitializeComponent, which creates videoLayout from the XAML.
            var videoPlayer = PlatformVideoPlayer.Instantiate();
            videoLayout.Children.Add(videoPlayer.GetView);
            ((Playback_VideoViewModel)BindingContext).SetupVideoPlayer(videoPlayer);
        }

    }
}
