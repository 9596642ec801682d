/*
 * Builds a playback page: loads its XAML, pairs six pads with lanes, applies bindings and a song
 * header, then picks the display's aspect type.
 */
using System.Reactive.Disposables;
using velreza.Controls;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class Playback_Thumboxer : GalnovikPageBase
  {

    public Playback_Thumboxer()
    {
      // Creates the named XAML elements that the lines below use.
      InitializeComponent();

      TopPad.Lane = TopLane;
      TopLeftPad.Lane = TopLeftLane;
      TopRightPad.Lane = TopRightLane;
      BottomLeftPad.Lane = BottomLeftLane;
      BottomRightPad.Lane = BottomRightLane;
      BottomPad.Lane = BottomLane;
      ApplyLaneBindings();
      songHeader.Content = CreateSongHeader();

      // A width-to-height ratio above 0.52 selects 2, otherwise 1; for example, 360 by 640 gives
      // 0.5625, so 2.
      thumboxerDisplay.AspectType = (KeepAspectFrame.AspectTypes)(Application.Current.MainPage.Width / Application.Current.MainPage.Height > 0.52d ? 2 : 1);
    }
  }
}
