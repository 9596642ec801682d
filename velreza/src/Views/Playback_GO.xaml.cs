/*
 * Sets up a six-lane playback page by handing each lane the names of one pad note stream and one
 * reset property on Playback_GOViewModel, linking each pad to its lane, and picking the display
 * frame's aspect rule from the main page's shape.
 */
using static velreza.Controls.KeepAspectFrame;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using velreza.ViewModels;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Playback_GO : Controls.GalnovikPageBase
    {
        public Playback_GO()
        {
            // Must run first, because it creates the lane, pad and display elements that the later
            // lines use.
            InitializeComponent();

            // Lane order follows the view model's numbering: Top is 0 and Bottom is 5. Using
            // nameof makes a renamed property fail at compile time.
            BindLane(TopLane, nameof(Playback_GOViewModel.Pad0NoteStream), nameof(Playback_GOViewModel.ResetLane0));
            BindLane(TopLeftLane, nameof(Playback_GOViewModel.Pad1NoteStream), nameof(Playback_GOViewModel.ResetLane1));
            BindLane(TopRightLane, nameof(Playback_GOViewModel.Pad2NoteStream), nameof(Playback_GOViewModel.ResetLane2));
            BindLane(BottomLeftLane, nameof(Playback_GOViewModel.Pad3NoteStream), nameof(Playback_GOViewModel.ResetLane3));
            BindLane(BottomRightLane, nameof(Playback_GOViewModel.Pad4NoteStream), nameof(Playback_GOViewModel.ResetLane4));
            BindLane(BottomLane, nameof(Playback_GOViewModel.Pad5NoteStream), nameof(Playback_GOViewModel.ResetLane5));

            // Each pad gets the lane at the same screen position.
            TopPad.Lane = TopLane;
            TopLeftPad.Lane = TopLeftLane;
            TopRightPad.Lane = TopRightLane;
            BottomLeftPad.Lane = BottomLeftLane;
            BottomRightPad.Lane = BottomRightLane;
            BottomPad.Lane = BottomLane;

		    // Width/height of the main page picks the layout: above 0.52 the height controls the
		    // width, otherwise the width controls the height. Read once at construction, so later
		    // resizes keep the first choice.
		    thumboxerDisplay.AspectType = (Application.Current.MainPage.Width / Application.Current.MainPage.Height > 0.52) ? AspectTypes.HeightControlsWidth : AspectTypes.WidthControlsHeight;
        }
    }
}
