/*
 * Binds the page's shield display and six ThumboxerLane controls to view-model properties by path.
 * SetUpLaneBindings gives each lane its own pad note stream and reset property. BindLane then adds
 * the bindings that every lane shares: current device time, pause state, lane length, the common
 * note stream and the moment-stop flag. The paths come from nameof, so a renamed view-model
 * property breaks the build instead of silently breaking a binding. The paths resolve against each
 * element's BindingContext.
 */
using velreza.Controls;
using velreza.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    public partial class Playback_GO_Video : TopBarPageBase
    {
        private void SetUpLaneBindings()
        {
            // The shield shows only while IsTrainerLedWorkout is true.
            shieldDisplay.SetBinding(VisualElement.IsVisibleProperty,
                nameof(Playback_GO_VideoViewModel.IsTrainerLedWorkout));

            // Pad indexes map to lanes in this order: 0 top, 1 top left, 2 top right, 3 bottom
            // left, 4 bottom right, 5 bottom.
            BindLane(TopLane,
                nameof(Playback_GO_VideoViewModel.Pad0NoteStream),
                nameof(Playback_GO_VideoViewModel.ResetLane0));
            BindLane(TopLeftLane,
                nameof(Playback_GO_VideoViewModel.Pad1NoteStream),
                nameof(Playback_GO_VideoViewModel.ResetLane1));
            BindLane(TopRightLane,
                nameof(Playback_GO_VideoViewModel.Pad2NoteStream),
                nameof(Playback_GO_VideoViewModel.ResetLane2));
            BindLane(BottomLeftLane,
                nameof(Playback_GO_VideoViewModel.Pad3NoteStream),
                nameof(Playback_GO_VideoViewModel.ResetLane3));
            BindLane(BottomRightLane,
                nameof(Playback_GO_VideoViewModel.Pad4NoteStream),
                nameof(Playback_GO_VideoViewModel.ResetLane4));
            BindLane(BottomLane,
                nameof(Playback_GO_VideoViewModel.Pad5NoteStream),
                nameof(Playback_GO_VideoViewModel.ResetLane5));
        }

        /// <summary>
        /// Only the two path arguments differ between lanes, so all six lanes run on the same clock
        /// and pause state.
        /// </summary>
        private static void BindLane(ThumboxerLane lane, string padNoteStreamPath, string resetLanePath)
        {
            lane.SetBinding(ThumboxerLane.CurrentTimeProperty,
                nameof(Playback_GO_VideoViewModel.CurrentDeviceTimeMS));
            lane.SetBinding(ThumboxerLane.IsPausedProperty,
                nameof(Playback_GO_VideoViewModel.IsPaused));
            lane.SetBinding(ThumboxerLane.LaneTimeLengthProperty,
                nameof(Playback_GO_VideoViewModel.LaneTimeLegth));
            // Every lane receives the same shared NoteStream, while NotesProperty below gets the
            // lane's own pad stream.
            lane.SetBinding(ThumboxerLane.NoteStreamProperty,
                nameof(Playback_GO_VideoViewModel.NoteStream));
            lane.SetBinding(ThumboxerLane.NotesProperty, padNoteStreamPath);
            // The reset property is separate for each lane, so one lane's queue can be reset
            // without touching the others.
            lane.SetBinding(ThumboxerLane.ResetQueueProperty, resetLanePath);
            lane.SetBinding(ThumboxerLane.UseOnMomentStopProperty,
                nameof(Playback_GO_VideoViewModel.UseOnMomentStop));
        }
    }
}
