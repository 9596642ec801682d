/*
 * Connects this page's note-stream and reset members to its Playback_GO_VideoViewModel and
 * disconnects them when the binding context is replaced. PropertyChanging fires before the swap,
 * so the outgoing view model is still in BindingContext and gets its references cleared;
 * OnBindingContextChanged then runs with the new context and hands it this page's members.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive;
using System.Timers;
using velreza.Controls;
using velreza.Services;
using velreza.MoreUtilities;
using velreza.ViewModels;
using velreza.Views.OverlayPages;
using Galnovik.Services;
using Galnovik.Services.Gameplay;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.HeadUnit.Data;
using Plugin.SimpleAudioPlayer;
using Prism.Commands;
using Prism.Mvvm;
using ReactiveUI;
using Serilog;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SkiaSharp;
using Point = SkiaSharp.SKPoint;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Playback_GO_Video : TopBarPageBase
    {
        public IList<PadHitMarker> Markers;
        public IList<PadLane> Lanes;

        public Playback_GO_Video()
        {
            InitializeComponent();

            // Subscribed once here so that every later BindingContext replacement clears the view
            // model being left.
            PropertyChanging += OnPropertyChanging;
        }


        void OnPropertyChanging(object sender, global::System.ComponentModel.PropertyChangingEventArgs e)
        {
            if (e.PropertyName == "BindingContext")
            {
                // This pattern matches the old view model because PropertyChanging runs before the
                // value changes; on the first binding, from null, nothing matches.
                if ((BindingContext is Playback_GO_VideoViewModel oldVM))
                {
                    // Resetting these to default means the old view model no longer holds
                    // references to this page's streams.
                    oldVM.NoteStream = default;
                    oldVM.Pad0NoteStream = default;
                    oldVM.Pad1NoteStream = default;
                    oldVM.Pad2NoteStream = default;
                    oldVM.Pad3NoteStream = default;
                    oldVM.Pad4NoteStream = default;
                    oldVM.Pad5NoteStream = default;
                    oldVM.ResetLane5 = default;
                    oldVM.ResetUppercutBar = default;
                    oldVM.UseOnMomentStop = default;
                }
            };
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // A null context or any other type leaves the page's members unassigned.
            if (BindingContext is Playback_GO_VideoViewModel viewModel)
            {
                // This value flows from the view model to the video control, the opposite
                // direction of the assignments below, and is copied only at binding time.
                video.UseOnMomentStop = viewModel.UseOnMomentStop;
                viewModel.NoteStream = NoteStream;
                viewModel.Pad0NoteStream = Pad0NoteStream;
                viewModel.Pad1NoteStream = Pad1NoteStream;
                viewModel.Pad2NoteStream = Pad2NoteStream;
                viewModel.Pad3NoteStream = Pad3NoteStream;
                viewModel.Pad4NoteStream = Pad4NoteStream;
                viewModel.Pad5NoteStream = Pad5NoteStream;
                viewModel.DuckNoteStream = DuckNoteStream;
                viewModel.GONoteStream = GONoteStream;
                viewModel.GONoteStream = GONoteStream;
                viewModel.UppercutNoteStream = UppercutNoteStream;
                viewModel.ResetLane5 = ResetLane5;
                viewModel.ResetUppercutBar = ResetUppercutBar;
            }
        }
    }
}
