using static velreza.Controls.KeepAspectFrame;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Playback_GO : Controls.GalnovikPageBase
    {
        public Playback_GO()
        {
            InitializeComponent();

            // Pads need their lanes assigned after InitializeComponent, since both are created by
            // the XAML.
            TopPad.Lane = TopLane;
            TopLeftPad.Lane = TopLeftLane;
            TopRightPad.Lane = TopRightLane;
            BottomLeftPad.Lane = BottomLeftLane;
            BottomRightPad.Lane = BottomRightLane;
            BottomPad.Lane = BottomLane;

		    // Width/height of the main page picks the layout: above 0.52 uses PortraitFixed,
		    // otherwise LandscapeFixed. Read once at construction, so later resizes keep the first
		    // choice.
		    thumboxerDisplay.AspectType = (Application.Current.MainPage.Width / Application.Current.MainPage.Height > 0.52) ? AspectTypes.PortraitFixed : AspectTypes.LandscapeFixed;
        }
    }
}
