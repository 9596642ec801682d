/*
 * Draws notes as copies of one sprite on a SkiaSharp paint surface, placing each by how far its
 * time is from the current time. Bindable properties supply the note list, the current time and
 * the time span a lane covers. The constructor prepares the sprite once, and each paint pass
 * clears the canvas and redraws every note from those values.
 */
using velreza.Utils;
using Galnovik.Services.Gameplay;
using Galnovik.Services.HeadUnit.Data;
using Prism;
using Serilog;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls {
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class ThumboxerDisplay : Grid {

    /// <summary>
    /// Sprite drawn for every note, scaled once in the constructor to 50 by 50 pixels.
    /// </summary>
    SKBitmap bitmap;

    public IList<Note> DisplayedNotes {
      get => (IList<Note>)GetValue(DisplayedNotesProperty);
      set => SetValue(DisplayedNotesProperty, value);
    }

    public uint CurrentTime {
      get => (uint)GetValue(CurrentTimeProperty);
      set => SetValue(CurrentTimeProperty, value);
    }

    public int LaneTimeLength {
      get => (int)GetValue(LaneTimeLengthProperty);
      set => SetValue(LaneTimeLengthProperty, value);
    }

    public static BindableProperty DisplayedNotesProperty =
        BindableProperty.Create(nameof(DisplayedNotes), typeof(IList<Note>), typeof(ThumboxerDisplay), new List<Note>());

    public static BindableProperty CurrentTimeProperty =
        BindableProperty.Create(nameof(CurrentTime), typeof(uint), typeof(ThumboxerDisplay), (uint)0, propertyChanged: CurrentTimePropertyChanged);

    public static BindableProperty LaneTimeLengthProperty = BindableProperty.Create(
      nameof(LaneTimeLength), typeof(int), typeof(ThumboxerDisplay), 1000);

    public ThumboxerDisplay() {
      InitializeComponent();

      bitmap = new SKBitmap(50, 50);
      // Decodes the note image from the app's resource stream and resamples it into the fixed-size
      // bitmap, so drawing never rescales it.
      SKBitmap.Decode(((App)App.Current).ResourceService.GetStream(LBImage.Get("Thumboxer.Note.png"))).ScalePixels(bitmap, SKFilterQuality.High);
    }

    static void CurrentTimePropertyChanged(BindableObject bindable, object oldValue, object newValue) {
      var me = (ThumboxerDisplay)bindable;
      if (me != null) {
        me.CurrentTime = (uint)(newValue);
      }
    }

    private void DrawNotes(object sender, SKPaintSurfaceEventArgs args) {
      // A null list returns before Clear, so the previous frame stays on the canvas.
      if (DisplayedNotes == null) {
        return;
      }
      SKImageInfo info = args.Info;
      SKCanvas canvas = args.Surface.Canvas;
      canvas.Clear();
      if (bitmap != null) {
        for (int i = 0; i < DisplayedNotes.Count; i++) {
          float x = 0;
          float y = 0;
          // How far in pixels a note moves from the centre towards its edge. For example, a height
          // of 400 with the 50-pixel sprite gives 200 - 50 = 150.
          float deltaHeight = (info.Height / 2) - bitmap.Height;
          switch (DisplayedNotes[i].Pad) {
            case Pad.TopLane:
              x = (info.Width / 2) - bitmap.Width / 2;
              // The division gives the fraction of LaneTimeLength still left before the note. A
              // note a full lane length away sits centred, and one at the current time sits
              // deltaHeight above centre. With a height of 400, a 1000 ms lane and a note 500 ms
              // ahead, y = 200 - 25 - 150 * 0.5 = 100.
              y = (info.Height / 2) - bitmap.Height / 2 - deltaHeight * (1 - ((float)(DisplayedNotes[i].TimeMS - CurrentTime) / LaneTimeLength));
              break;
            case Pad.BottomLane:
              x = info.Width / 2 - bitmap.Width / 2;
              // Mirrors the top lane by adding the same offset, so bottom-lane notes move down
              // from the centre.
              y = info.Height / 2 - bitmap.Height / 2 + deltaHeight * (1 - ((float)(DisplayedNotes[i].TimeMS - CurrentTime) / LaneTimeLength));
              break;
          }
          // Notes on any other pad keep x and y at 0 and are drawn at the top-left corner.
          canvas.DrawBitmap(bitmap, x, y);
        }
      }
    }
  }
}
