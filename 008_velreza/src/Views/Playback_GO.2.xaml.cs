using velreza.Controls;
using velreza.Services;
using velreza.ViewModels;
using Galnovik.Services;
using Galnovik.Services.HeadUnit.Data;
using Prism.Navigation;
using Prism.Services.Dialogs;
using ReactiveUI;
using Serilog;
using System.Reactive.Subjects;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XF.Material.Forms.UI.Dialogs;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Playback_GO : GalnovikPageBase
    {
        public Playback_GO ()
        {
            InitializeComponent();

            // Each lane gets its own pad stream and reset property; the clock, pause, length and
            // shared note stream bindings are the same for every lane.
            BindLane(TopLane, nameof(Playback_GOViewModel.Pad0NoteStream), nameof(Playback_GOViewModel.ResetLane0));
            BindLane(TopLeftLane, nameof(Playback_GOViewModel.Pad1NoteStream), nameof(Playback_GOViewModel.ResetLane1));
            BindLane(TopRightLane, nameof(Playback_GOViewModel.Pad2NoteStream), nameof(Playback_GOViewModel.ResetLane2));
            BindLane(BottomLeftLane, nameof(Playback_GOViewModel.Pad3NoteStream), nameof(Playback_GOViewModel.ResetLane3));
            BindLane(BottomRightLane, nameof(Playback_GOViewModel.Pad4NoteStream), nameof(Playback_GOViewModel.ResetLane4));
        }

        private static void BindLane(ThumboxerLane lane, string padNoteStreamPath, string resetLanePath)
        {
            // A lane missing from the layout is skipped instead of throwing.
            if (lane == null)
                return;

            // No source is given, so these paths resolve against whatever BindingContext the page
            // receives later; nameof keeps them in step with view model renames.
            lane.SetBinding(ThumboxerLane.CurrentDeviceTimeMSProperty, nameof(Playback_GOViewModel.CurrentDeviceTimeMS));
            lane.SetBinding(ThumboxerLane.IsPausedProperty, nameof(Playback_GOViewModel.IsPaused));
            lane.SetBinding(ThumboxerLane.LaneTimeLengthProperty, nameof(Playback_GOViewModel.LaneTimeLegth));
            lane.SetBinding(ThumboxerLane.NoteStreamProperty, nameof(Playback_GOViewModel.NoteStream));
            lane.SetBinding(ThumboxerLane.PadNoteStreamProperty, padNoteStreamPath);
            // TwoWay lets the lane write its own reset command back into the view model property,
            // so the screen's logic can later reset this lane.
            lane.SetBinding(ThumboxerLane.ResetCommandProperty, resetLanePath, BindingMode.TwoWay);
            lane.SetBinding(ThumboxerLane.UseOnMomentStopProperty, nameof(Playback_GOViewModel.UseOnMomentStop));
        }
    }
}
