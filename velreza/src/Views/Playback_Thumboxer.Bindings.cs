/*
 * Builds the playback page's song header and binds six ThumboxerLane controls to view model
 * properties by name. CreateSongHeader returns a StackLayout of unnamed controls whose bindings
 * resolve against whatever BindingContext they inherit. ApplyLaneBindings gives five lanes their
 * bindings through BindLane and sets BottomLane's bindings inline. Every lane shares the same
 * clock, pause flag, lane length and UseOnMomentStop source, and differs only in its note stream
 * and reset property.
 */
using Galnovik;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using velreza.ViewModels;
using velreza.Controls;
using Xamarin.Essentials;
using Galnovik.Services.HeadUnit.Data;
using Plugin.SimpleAudioPlayer;

namespace velreza.Views
{
    public partial class Playback_Thumboxer : GalnovikPageBase
    {
        private View CreateSongHeader()
        {
            // nameof yields only the property name, and the path is resolved at runtime against
            // the BindingContext, so a context of another type leaves these controls without
            // values rather than failing to compile.
            var albumArt = new Image();
            albumArt.SetBinding(Image.SourceProperty, nameof(Playback_ThumboxerViewModel.AlbumArtSource));

            var difficulty = new Label();
            difficulty.SetBinding(Label.TextColorProperty, nameof(Playback_ThumboxerViewModel.DifficultyColor));
            difficulty.SetBinding(Label.TextProperty, nameof(Playback_ThumboxerViewModel.Difficulty));

            var songName = new Label();
            songName.SetBinding(Label.TextProperty, nameof(Playback_ThumboxerViewModel.SongName));

            var artist = new Label();
            artist.SetBinding(Label.TextProperty, nameof(Playback_ThumboxerViewModel.Artist));

            var pauseButton = new Button();
            pauseButton.SetBinding(Button.CommandProperty, nameof(Playback_ThumboxerViewModel.PauseButtonCommand));

            // A StackLayout stacks vertically by default, so this order is the top-to-bottom order
            // on screen.
            return new StackLayout
            {
                Children = { albumArt, difficulty, songName, artist, pauseButton }
            };
        }

        private void ApplyLaneBindings()
        {
            // Pads map to lanes in this order: 0 top, 1 top-left, 2 top-right, 3 bottom-left, 4
            // bottom-right. The same index links each lane's note stream with its reset property.
            BindLane(TopLane, nameof(Playback_ThumboxerViewModel.Pad0NoteStream), nameof(Playback_ThumboxerViewModel.ResetLane0));
            BindLane(TopLeftLane, nameof(Playback_ThumboxerViewModel.Pad1NoteStream), nameof(Playback_ThumboxerViewModel.ResetLane1));
            BindLane(TopRightLane, nameof(Playback_ThumboxerViewModel.Pad2NoteStream), nameof(Playback_ThumboxerViewModel.ResetLane2));
            BindLane(BottomLeftLane, nameof(Playback_ThumboxerViewModel.Pad3NoteStream), nameof(Playback_ThumboxerViewModel.ResetLane3));
            BindLane(BottomRightLane, nameof(Playback_ThumboxerViewModel.Pad4NoteStream), nameof(Playback_ThumboxerViewModel.ResetLane4));

            // BottomLane takes pad 5 with the same clock, pause, length, note stream, reset command
            // and UseOnMomentStop bindings as the other lanes.
            BottomLane.SetBinding(ThumboxerLane.CurrentTimeProperty, nameof(Playback_ThumboxerViewModel.CurrentDeviceTimeMS));
            BottomLane.SetBinding(ThumboxerLane.IsPausedProperty, nameof(Playback_ThumboxerViewModel.IsPaused));
            BottomLane.SetBinding(ThumboxerLane.LaneTimeLengthProperty, nameof(Playback_ThumboxerViewModel.LaneTimeLegth));
            BottomLane.SetBinding(ThumboxerLane.NotesProperty, nameof(Playback_ThumboxerViewModel.Pad5NoteStream));
            BottomLane.SetBinding(ThumboxerLane.ResetQueueProperty, new Binding(nameof(Playback_ThumboxerViewModel.ResetLane5), BindingMode.OneWayToSource));
            BottomLane.SetBinding(ThumboxerLane.UseOnMomentStopProperty, new Binding(nameof(Playback_ThumboxerViewModel.UseOnMomentStop), BindingMode.TwoWay));
        }

        private static void BindLane(ThumboxerLane lane, string noteStreamPath, string resetLanePath)
        {
            // Binding every lane to one time source gives all lanes the same current time.
            lane.SetBinding(ThumboxerLane.CurrentTimeProperty, nameof(Playback_ThumboxerViewModel.CurrentDeviceTimeMS));
            lane.SetBinding(ThumboxerLane.IsPausedProperty, nameof(Playback_ThumboxerViewModel.IsPaused));
            lane.SetBinding(ThumboxerLane.LaneTimeLengthProperty, nameof(Playback_ThumboxerViewModel.LaneTimeLegth));
            lane.SetBinding(ThumboxerLane.NotesProperty, noteStreamPath);
            // OneWayToSource lets the lane write its own reset command into the view model's
            // ResetLane property, so the view model can trigger a reset of this lane.
            lane.SetBinding(ThumboxerLane.ResetQueueProperty, new Binding(resetLanePath, BindingMode.OneWayToSource));
            // TwoWay means a lane that changes UseOnMomentStop writes the new value back to the
            // shared view model property, from which the other lanes can receive it.
            lane.SetBinding(ThumboxerLane.UseOnMomentStopProperty, new Binding(nameof(Playback_ThumboxerViewModel.UseOnMomentStop), BindingMode.TwoWay));
        }
    }
}
