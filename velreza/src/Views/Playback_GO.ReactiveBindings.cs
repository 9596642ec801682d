/*
 * Mirrors the state of a Playback_GOViewModel onto this page's own properties each time the page's
 * binding context changes. The constructor attaches a BindingContextChanged handler before the
 * XAML is loaded. When the context is a Playback_GOViewModel, the handler subscribes to its
 * properties with ReactiveUI's WhenAnyValue and copies each non-null value onto a page property.
 * The copied values cover lane time, the note streams per pad, the head-unit stream, the device
 * time, streak and velocity statistics, score and progress values, pause and overlay state, and
 * two commands. Only ResetLane5 and UseOnMoment also flow back the other way, from the page into
 * the view model.
 */
using velreza.ViewModels;
using ReactiveUI;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Reactive;
using System.Reactive.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Reactive.Subjects;
using velreza.Controls;
using velreza.Renderers;
using Xamarin.Essentials;
using velreza.LBExceptions;

namespace velreza.Views
{
    public partial class Playback_GO : GalnovikPageBase
    {
        /// <summary>
        /// The handler must be attached before InitializeComponent runs so that a binding context
        /// set while the XAML loads still triggers the subscriptions below.
        /// </summary>
        public Playback_GO()
        {
            BindingContextChanged += (sender, args) =>
             {
                 (BindingContext as Playback_GOViewModel)?
                    .WhenAnyValue(dc => dc.LaneTimeLegth)
                    .WhereNotNull()
                    .Subscribe(ltl => SetLaneTime(ltl));

                 (BindingContext as Playback_GOViewModel)?
                    .WhenAnyValue(dc => dc.NoteStream)
                    .WhereNotNull()
                    .Subscribe(s => Pad0NoteStream = s);

                 (BindingContext as Playback_GOViewModel)?
                    .WhenAnyValue(dc => dc.Pad5NoteStream)
                    .WhereNotNull()
                    .Subscribe(s => Pad5NoteStream = s);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.ResetLane5)
                     .WhereNotNull()
                     .Subscribe(rl => ResetLane5 = rl);

                 // Observes the page's own ResetLane5 rather than the view model's, which closes a
                 // two-way link with the subscription just above. A value set on the page is
                 // pushed into the view model, and the view model's change is then copied back
                 // onto the page. The round trip settles once both sides hold the same value.
                 this.WhenAnyValue(page => page.ResetLane5)
                     .Subscribe(rl =>
                     {
                         // BindingContext is read again on every change instead of being captured
                         // when the subscription was made. The value therefore goes to whatever
                         // view model is current at that moment. It is dropped if the context is
                         // no longer a Playback_GOViewModel or is null.
                         if (BindingContext is Playback_GOViewModel vm)
                             vm.ResetLane5 = rl;
                     });

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.UseOnMomentStop)
                     .WhereNotNull()
                     .Subscribe(uoms => UseOnMoment = uoms);

                 (BindingContext as Playback_GOViewModel)?
                    .WhenAnyValue(dc => dc.CurrentDeviceTimeMS)
                    .WhereNotNull()
                    .Subscribe(time => TimeStamp = time);

                 (BindingContext as Playback_GOViewModel)?
                    .WhenAnyValue(dc => dc.Pad0NoteStream)
                    .WhereNotNull()
                    .Subscribe(s => Pad0NoteStream = s);

                 (BindingContext as Playback_GOViewModel)?
                    .WhenAnyValue(dc => dc.GONoteStream)
                    .WhereNotNull()
                    .Subscribe(s => GONoteStream = s);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.ThumbchStream)
                     .WhereNotNull()
                     .Subscribe(Thumbch => HeadUnitStream = Thumbch);

                 (BindingContext as Playback_GOViewModel)?
                 .WhenAnyValue(dc => dc.CurrentDeviceTimeMS)
                 .WhereNotNull()
                 .Subscribe(time => TimeStamp = time);

                 (BindingContext as Playback_GOViewModel)?
                    .WhenAnyValue(dc => dc.Pad5NoteStream)
                    .WhereNotNull()
                    .Subscribe(s => Pad5NoteStream = s);

                 (BindingContext as Playback_GOViewModel)?
                    .WhenAnyValue(dc => dc.GONoteStream)
                    .WhereNotNull()
                    .Subscribe(s => GONoteStream = s);
                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.ThumbchStream)
                     .WhereNotNull()
                     .Subscribe(Thumbch => HeadUnitStream = Thumbch);

                 (BindingContext as Playback_GOViewModel)?
                 .WhenAnyValue(dc => dc.CurrentDeviceTimeMS)
                 .WhereNotNull()
                 .Subscribe(time => TimeStamp = time);

                 (BindingContext as Playback_GOViewModel)?
                    .WhenAnyValue(dc => dc.Pad1NoteStream)
                    .WhereNotNull()
                    .Subscribe(s => Pad1NoteStream = s);

                 (BindingContext as Playback_GOViewModel)?
                    .WhenAnyValue(dc => dc.GONoteStream)
                    .WhereNotNull()
                    .Subscribe(s => GONoteStream = s);
                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.ThumbchStream)
                     .WhereNotNull()
                     .Subscribe(Thumbch => HeadUnitStream = Thumbch);

                 (BindingContext as Playback_GOViewModel)?
                 .WhenAnyValue(dc => dc.CurrentDeviceTimeMS)
                 .WhereNotNull()
                 .Subscribe(time => TimeStamp = time);

                 (BindingContext as Playback_GOViewModel)?
                    .WhenAnyValue(dc => dc.Pad4NoteStream)
                    .WhereNotNull()
                    .Subscribe(s => Pad4NoteStream = s);

                 (BindingContext as Playback_GOViewModel)?
                    .WhenAnyValue(dc => dc.GONoteStream)
                    .WhereNotNull()
                    .Subscribe(s => GONoteStream = s);
                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.ThumbchStream)
                     .WhereNotNull()
                     .Subscribe(Thumbch => HeadUnitStream = Thumbch);

                 (BindingContext as Playback_GOViewModel)?
                 .WhenAnyValue(dc => dc.CurrentDeviceTimeMS)
                 .WhereNotNull()
                 .Subscribe(time => TimeStamp = time);

                 (BindingContext as Playback_GOViewModel)?
                    .WhenAnyValue(dc => dc.Pad2NoteStream)
                    .WhereNotNull()
                    .Subscribe(s => Pad2NoteStream = s);

                 (BindingContext as Playback_GOViewModel)?
                    .WhenAnyValue(dc => dc.GONoteStream)
                    .WhereNotNull()
                    .Subscribe(s => GONoteStream = s);
                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.ThumbchStream)
                     .WhereNotNull()
                     .Subscribe(Thumbch => HeadUnitStream = Thumbch);

                 (BindingContext as Playback_GOViewModel)?
                 .WhenAnyValue(dc => dc.CurrentDeviceTimeMS)
                 .WhereNotNull()
                 .Subscribe(time => TimeStamp = time);

                 (BindingContext as Playback_GOViewModel)?
                    .WhenAnyValue(dc => dc.Pad3NoteStream)
                    .WhereNotNull()
                    .Subscribe(s => Pad3NoteStream = s);

                 (BindingContext as Playback_GOViewModel)?
                    .WhenAnyValue(dc => dc.GONoteStream)
                    .WhereNotNull()
                    .Subscribe(s => GONoteStream = s);
                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.ThumbchStream)
                     .WhereNotNull()
                     .Subscribe(Thumbch => HeadUnitStream = Thumbch);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.BestStreak)
                     .WhereNotNull()
                     .Subscribe(s => BestStreak = s);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.CurrentStreak)
                     .WhereNotNull()
                     .Subscribe(s => CurrentStreak = s);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.SongNoteCount)
                     .WhereNotNull()
                     .Subscribe(s => SongNoteCount = s);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.GoodHitsFill)
                     .WhereNotNull()
                     .Subscribe(ghf => GoodHits_ScoreFill = ghf);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.PunchCount)
                     .WhereNotNull()
                     .Subscribe(s => PunchCount = s);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.MaxVelocity)
                     .WhereNotNull()
                     .Subscribe(s => MaxVelocity = s);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.ForceFill)
                     .WhereNotNull()
                     .Subscribe(ff => Force_ScoreFill = ff);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.AverageVelocity)
                     .WhereNotNull()
                     .Subscribe(s => AverageVelocity = s);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.DisplayScore)
                     .WhereNotNull()
                     .Subscribe(s => ScoreLabel = s);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.ProgressBackground)
                     .WhereNotNull()
                     .Subscribe(s => ProgressBackground = s);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.SongProgress)
                     .WhereNotNull()
                     .Subscribe(s => SongProgressFloat = s);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.TimeElapsed)
                     .WhereNotNull()
                     .Subscribe(s => SongProgress_TimeElapsed = s);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.TimeRemaining)
                     .WhereNotNull()
                     .Subscribe(s => SongProgress_TimeRemaining = s);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.ExitCommand)
                     .WhereNotNull()
                     .Subscribe(ec => ExitCommand = ec);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.IsPaused)
                     .WhereNotNull()
                     .Subscribe(p => IsPaused = p);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.OverlayUp)
                     .WhereNotNull()
                     .Subscribe(ou => OverlayUp = ou);

                 (BindingContext as Playback_GOViewModel)?
                     .WhenAnyValue(dc => dc.PauseButtonCommand)
                     .WhereNotNull()
                     .Subscribe(pbc => PauseButtonCommand = pbc);

                 (BindingContext as Playback_GOViewModel)?
                    .WhenAnyValue(dc => dc.UseOnMomentStop)
                    .WhereNotNull()
                    .Subscribe(s => UseOnMoment = s);

                 // This is the page-to-view-model half of the UseOnMoment link. The
                 // view-model-to-page half is set up twice above, once near the top of the handler
                 // and once just before this subscription, and both copy UseOnMomentStop onto
                 // UseOnMoment.
                 this.WhenAnyValue(page => page.UseOnMoment)
                     .Subscribe(uom =>
                     {
                         // As with ResetLane5, the current BindingContext is checked on each
                         // emission. A page-side UseOnMoment change made while no
                         // Playback_GOViewModel is bound is therefore not stored anywhere on the
                         // view-model side.
                         if (BindingContext is Playback_GOViewModel vm)
                             vm.UseOnMomentStop = uom;
                     });
             };
            // This call runs after the handler is registered. Any BindingContext assignment inside
            // the XAML is therefore seen by the handler and wires up the subscriptions.
            InitializeComponent();
        }
    }
}
