/*
 * Routes note hits from the view model's per-pad observables to the matching pad controls on this
 * page, and forwards a lane-reset request to a view model command. The constructor builds seven
 * subscriptions, one per note stream. Each one drops null hits, writes a debug trace, calls
 * RecieveHit on a pad, and hands the subscription to Connection.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using FFImageLoading;
using velreza.Controls;
using velreza.ViewModels;
using Plugin.SimpleAudioPlayer;
using ReactiveUI;
using Serilog;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;


namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Playback_Thumboxer : GalnovikPageBase
    {
        public Playback_Thumboxer()
        {
            // Runs first so the XAML-named pad controls exist before any subscription can call
            // RecieveHit on them.
            InitializeComponent();

            // WhenAnyObservable follows the Pad0NoteStream property and switches to the new
            // observable if the property is reassigned. ViewModel must already be set here, or
            // this dereference throws.
            ViewModel
                .WhenAnyObservable(_ => _.Pad0NoteStream)
                .NotNull()
                .Do(_ => System.Diagnostics.Debug.WriteLine("got_pad_0_note"))
                .Subscribe(hit => Gameplay_DummyPad0.RecieveHit(hit))
                .DisposedBy(Connection);

            ViewModel
                .WhenAnyObservable(_ => _.Pad1NoteStream)
                .NotNull()
                .Do(_ => System.Diagnostics.Debug.WriteLine("got_pad_1_note"))
                .Subscribe(hit => Gameplay_DummyPad1.RecieveHit(hit))
                .DisposedBy(Connection);

            ViewModel
               .WhenAnyObservable(_ => _.Pad2NoteStream)
               .NotNull()
                .Do(_ => System.Diagnostics.Debug.WriteLine("got_pad_2_note"))
               .Subscribe(hit => Gameplay_DummyPad2.RecieveHit(hit))
               .DisposedBy(Connection);

            ViewModel
               .WhenAnyObservable(_ => _.Pad3NoteStream)
               .NotNull()
                .Do(_ => System.Diagnostics.Debug.WriteLine("got_pad_3_note"))
               .Subscribe(hit => Gameplay_DummyPad3.RecieveHit(hit))
               .DisposedBy(Connection);

            ViewModel
               .WhenAnyObservable(_ => _.Pad4NoteStream)
               .NotNull()
                .Do(_ => System.Diagnostics.Debug.WriteLine("got_pad_4_note"))
               .Subscribe(hit => Gameplay_DummyPad4.RecieveHit(hit))
               .DisposedBy(Connection);

            ViewModel
               .WhenAnyObservable(_ => _.Pad5NoteStream)
               .NotNull()
                .Do(_ => System.Diagnostics.Debug.WriteLine("got_pad_5_note"))
               .Subscribe(hit => Gameplay_DummyPad5.RecieveHit(hit))
               .DisposedBy(Connection);

            // Hits from the GO stream also go to pad 0, which shares that control with
            // Pad0NoteStream.
            ViewModel
               .WhenAnyObservable(_ => _.GONoteStream)
               .NotNull()
                .Do(_ => System.Diagnostics.Debug.WriteLine("got_pad_go_note"))
               .Subscribe(hit => Gameplay_DummyPad0.RecieveHit(hit))
               .DisposedBy(Connection);
        }

        public void ResetLane5CommandActivated()
        {
            // The null-conditional skips the call when no ResetLane5 command is set, and null is
            // passed as the command parameter.
            ViewModel.ResetLane5?.Execute(null);
        }


    }


}
