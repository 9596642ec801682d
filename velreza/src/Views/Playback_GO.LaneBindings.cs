/*
 * Binds a playback lane control's properties to the screen's view model by property name. Shared
 * values come from fixed names, while the notes source and reset slot come from paths passed in by
 * the caller.
 */
using velreza.Controls;
using velreza.Services;
using velreza.ViewModels;
using Galnovik.Services;
using Galnovik.Services.HeadUnit.Data;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using System.Reactive.Subjects;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Views
{
    public partial class Playback_GO : GalnovikPageBase
    {
        /// <summary>
        /// The paths are resolved against the lane's BindingContext, so nameof only yields names,
        /// and bindings resolve only if that context exposes matching properties.
        /// </summary>
        private static void BindLane(ThumboxerLane lane, string padNoteStreamPath, string resetLanePath)
        {
            // A null lane is skipped without error.
            if (lane == null)
                return;

            lane.SetBinding(ThumboxerLane.CurrentTimeProperty, nameof(Playback_GOViewModel.CurrentDeviceTimeMS));
            lane.SetBinding(ThumboxerLane.IsPausedProperty, nameof(Playback_GOViewModel.IsPaused));
            lane.SetBinding(ThumboxerLane.LaneTimeLengthProperty, nameof(Playback_GOViewModel.LaneTimeLegth));
            lane.SetBinding(ThumboxerLane.NoteStreamProperty, nameof(Playback_GOViewModel.NoteStream));
            // Per-lane path: this is how each lane can show its own notes while sharing time,
            // pause and length.
            lane.SetBinding(ThumboxerLane.NotesProperty, padNoteStreamPath);
            // OneWayToSource lets the lane write its own reset command into the view model
            // property, so the screen's logic can later reset this lane.
            lane.SetBinding(ThumboxerLane.ResetQueueProperty, resetLanePath, BindingMode.OneWayToSource);
            lane.SetBinding(ThumboxerLane.UseOnMomentStopProperty, nameof(Playback_GOViewModel.UseOnMomentStop));
        }
    }
}
