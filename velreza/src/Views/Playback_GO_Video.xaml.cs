using velreza.Controls;
using velreza.Controls.VideoPlayer;
using velreza.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static velreza.Controls.KeepAspectFrame;

namespace velreza.Views
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class Playback_GO_Video : TopBarPageBase
  {
    /// <summary>
    /// Builds the screen and hands a platform video player to the view model. BindingContext must
    /// already be a Playback_GO_VideoViewModel after InitializeComponent, or the setup call throws.
    /// </summary>
    public Playback_GO_Video()
    {
      InitializeComponent();

      // Each pad is linked to the lane whose prompts it receives.
      TopPad.Lane = TopLane;
      TopLeftPad.Lane = TopLeftLane;
      TopRightPad.Lane = TopRightLane;
      BottomLeftPad.Lane = BottomLeftLane;
      BottomRightPad.Lane = BottomRightLane;
      BottomPad.Lane = BottomLane;
      SetUpLaneBindings();

      // Screens wider than 0.52 of their height fit the pads by height, narrower ones by width.
      shieldDisplay.AspectType = Application.Current.MainPage.Width / Application.Current.MainPage.Height > 0.52 ? AspectTypes.HeightControlsWidth : AspectTypes.WidthControlsHeight;

      IPlatformVideoPlayer videoPlayer = PlatformVideoPlayer.Instantiate();
      videoLayout.Children.Add(videoPlayer.GetView);

      (BindingContext as Playback_GO_VideoViewModel).SetupVideoPlayer(videoPlayer);

      // This is the proper way any other variation of views causes player to not display properly
      videoPlayer.GetView.WidthRequest = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Width / Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Density;
      // Height is the full-width value times 1.325, so a 360-unit-wide display gets a
      // 477-unit-high player.
      videoPlayer.GetView.HeightRequest = (Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Width / Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Density) * 1.325f;
    }
  }
}
