/*
 * Renders one tappable pad of the rhythm view and judges hits against the notes the base component
 * keeps in currentNotes. Hits come from taps on a transparent button covering the pad when
 * DetectionMode is "TB", or from the bound OnGOch stream filtered to this pad's Pad. Either way
 * the pad shows a success or fail ring and publishes the result on thumbchStream, which a bound
 * OnThumbch observer receives. A successful hit removes the matching note here and in the linked
 * Lane, and stops that lane's animation. Separately, DuckStream notes are stored in currentDucks
 * and queued, and Update starts one of four pooled duck animations as each note comes within a
 * 1670 ms lead.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Lottie.Forms;
using Prism;
using Xamarin.Forms;
using Serilog;
using Galnovik.Services.HeadUnit.Data;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using velreza.ViewModels;

#pragma warning disable CS4014

namespace velreza.Controls
{
    /// <summary>
    /// A pooled duck view. inUse is set when Update starts it and cleared when its animation
    /// finishes.
    /// </summary>
    class DuckAnimation
    {
        public bool inUse = false;
        public AnimationView animationView;
    }

    public class ThumboxerPad : ThumboxerComponentBase
    {
        /// <summary>
        /// Only one of each ring exists, and every hit replays that same view.
        /// </summary>
        AnimationView successAnimation,
            failAnimation;

        List<DuckAnimation> duckAnimationPool = new System.Collections.Generic.List<DuckAnimation>();
        /// <summary>
        /// Lead time in ms between a duck appearing and its note time. Update uses it both as the
        /// window and as the divisor for the starting progress.
        /// </summary>
        const float duckAnimationLength = 1670;

        /// <summary>
        /// Holds note indexes only, in arrival order; each note's time is looked up in currentDucks
        /// when its index reaches the head.
        /// </summary>
        Queue<ushort> duckQueue = new Queue<ushort>();

        /// <summary>
        /// Keyed by note Index. TryAdd keeps the first note for a repeated index, but the queue
        /// still receives that index again, so both entries use the first note's time.
        /// </summary>
        public readonly System.Collections.Concurrent.ConcurrentDictionary<ushort, Note> currentDucks = new System.Collections.Concurrent.ConcurrentDictionary<ushort, Note>();
       
        /// <summary>
        /// Carries hit results out of the pad. The constructor's own subscription records each
        /// result, and OnThumbch attaches an external observer alongside it.
        /// </summary>
        public Subject<Note> thumbchStream = new Subject<Note>();
        /// <summary>
        /// Raised right after the note is stored in currentDucks, so the index is present when it
        /// is queued.
        /// </summary>
        public event EventHandler<Note> OnNewDuckAdded;

        public ThumboxerPad() : base()
        {
            successAnimation = new AnimationView
            {
                Animation = "LBGoGoodHitRing.json",
                AnimationSource = AnimationSource.AssetOrBundle,
                Scale = 2.3,
                IsVisible = false
            };

            successAnimation.SizeChanged += (_, args) =>
            {
                // The offset is tied to the rendered height, so the ring stays aligned at any
                // size.
                successAnimation.TranslationY = successAnimation.Height * 0.21;
            };

            successAnimation.OnFinishedAnimation += (_, args) =>
            {
                // Hidden after playing, so the ring is invisible between hits.
                successAnimation.IsVisible = false;
            };

            failAnimation = new AnimationView
            {
                Animation = "LBGoBadHitRing.json",
                AnimationSource = AnimationSource.AssetOrBundle,
                Scale = 2.3,
                IsVisible = false,
            };
            
            failAnimation.SizeChanged += (_, args) =>
            {
                failAnimation.TranslationY = failAnimation.Height * 0.21;
            };

            failAnimation.OnFinishedAnimation += (_, args) =>
            {
                failAnimation.IsVisible = false;
            };

            // The four duck views are created once and reused; each stays hidden until Update
            // starts it.
            for (var i = 0; i < 4; i++)
            {


                var newAnimation = new AnimationView
                {
                    Animation = "Duck.json",
                    AnimationSource = AnimationSource.AssetOrBundle,
                    Scale = 2.2,
                    IsVisible = false
                };

                newAnimation.SizeChanged += (_, args) =>
                {
                    newAnimation.TranslationY = newAnimation.Height * 0.277;
                };

                DuckAnimation newDuck = new DuckAnimation()
                {
                    animationView = newAnimation
                };

                newDuck.animationView.OnFinishedAnimation += (_, args) =>
                {
                    newDuck.animationView.IsVisible = false;
                    newDuck.inUse = false;
                };

                Children.Add(newAnimation);
                duckAnimationPool.Add(newDuck);
            }

            var targetDot = new AnimationView
            {
                Animation = "TargetDot.json",
                AnimationSource = AnimationSource.AssetOrBundle,
                RepeatMode = RepeatMode.Infinite,
                Scale = 2.2,
                AutoPlay = true,
                TranslationX = -1
            };

            targetDot.SizeChanged += (_, args) =>
            {
                targetDot.TranslationY = targetDot.Height * 0.25;
            };

            // This button is added last, making it the topmost child, so it receives taps across
            // the pad.
            var tapHandler = new Button
            {
                BackgroundColor = Color.Transparent
            };

            tapHandler.Clicked += PadTapped;

            Children.Add(failAnimation);
            Children.Add(successAnimation);
            Children.Add(targetDot);

            Children.Add(tapHandler);


            // Records the time and SawGreen of the latest Note published on thumbchStream, whether
            // it came from a tap or from OnGOch.
            thumbchStream.Subscribe(note =>
            {
                feedbackStartTime = note.TimeMS;
                feedbackWasHit = note.SawGreen;
            });

            // Only the index is queued; Update reads the note's time from currentDucks.
            OnNewDuckAdded += (_, newNote) =>
            {
                duckQueue.Enqueue(newNote.Index);
            };
        }

        /// <summary>
        /// Taps are judged only when DetectionMode is exactly "TB". In any other mode, including
        /// null, the button does nothing and hits come from OnGOch instead.
        /// </summary>
        private void PadTapped(object sender, EventArgs e)
        {
            if (DetectionMode == "TB")
            {
                // Judged at the component's current time. A hit also consumes the note here and
                // clears it from the lane.
                bool wasHit = IsHit(CurrentTime);

                if (wasHit)
                {
                    successAnimation.IsVisible = true;
                    successAnimation.PlayAnimation();
                }
                else
                {
                    failAnimation.IsVisible = true;
                    failAnimation.PlayAnimation();
                }

                // Publishes the tap with CurrentTime, this Pad and the judged result, so
                // subscribers receive taps through the same stream as OnGOch punches.
                thumbchStream.OnNext(new Note(0, CurrentTime, Pad, wasHit, 1, true, null, null, null, null, null, false));
            }
        }

        /// <summary>
        /// Identifies this pad; OnGOch punches for any other Pad are ignored.
        /// </summary>
        public Pad Pad { get; set; }

        public static readonly BindableProperty OnThumbchProperty =
            BindableProperty.Create(
            nameof(OnThumbch),
            typeof(IObserver<Note>),
            typeof(ThumboxerPad),
            null,
            BindingMode.OneWay,
            propertyChanged: OnThumbchPropertyChanged);

        public IObserver<Note> OnThumbch
        {
            get => (IObserver<Note>)GetValue(OnThumbchProperty);
            set => SetValue(OnThumbchProperty, value);
        }

        /// <summary>
        /// Disposes any previous observer subscription before attaching the new one; a null value
        /// only detaches.
        /// </summary>
        private static void OnThumbchPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var target = (ThumboxerPad)bindable;
            IObserver<Note> observer = (IObserver<Note>)newValue;

            target.thumbchStreamSubscription?.Dispose();
            if (observer != null)
            {
                target.thumbchStreamSubscription = target.thumbchStream.Subscribe(observer);
            }
        }

        public IObservable<Note> OnGOch
        {
            get => (IObservable<Note>)GetValue(OnGOchProperty);
            set => SetValue(OnGOchProperty, value);
        }

        public static readonly BindableProperty OnGOchProperty =
            BindableProperty.Create(
            nameof(OnGOch),
            typeof(IObservable<Note>),
            typeof(ThumboxerPad),
            null,
            BindingMode.OneWay,
            propertyChanged: OnGOchPropertyChanged);

        /// <summary>
        /// Each new observable replaces the previous subscription; setting null only disposes the
        /// old one.
        /// </summary>
        private static void OnGOchPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ThumboxerPad target = (ThumboxerPad)bindable;
            IObservable<Note> observable = (IObservable<Note>)newValue;

            target?.gochStreamSubscription?.Dispose();
            if (target != null && observable != null)
            {
                target.gochStreamSubscription = observable
                    .Subscribe(punch =>
                    {
                        // The bound stream can carry punches for every pad; only those matching
                        // this Pad are handled.
                        if (punch.Pad == target.Pad)
                        {
                            // The views and note sets are changed on the main thread, so this
                            // handling runs after the punch arrives rather than inside the
                            // subscription callback.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                // SawGreen comes from the stream itself. The IsHit call below only
                                // consumes the matching note here and in the lane, and its return
                                // value is not used.
                                if (punch.SawGreen)
                                {
                                    // mark hits
                                    target.IsHit(punch.TimeMS);

                                    // Giveaway punches stop any success ring in progress before it
                                    // is played again.
                                    if (punch.Giveaway)
                                    {
                                        target.successAnimation.StopAnimation();
                                    }

                                    target.successAnimation.IsVisible = true;
                                    target.successAnimation.PlayAnimation();
                                }
                                else
                                {
                                    target.failAnimation.IsVisible = true;
                                    target.failAnimation.PlayAnimation();
                                }
                                // Forwarded after the animations, so OnThumbch observers receive
                                // the punch object unchanged.
                                target.thumbchStream.OnNext(punch);
                            });
                        }
                    });
            }
        }

        /// <summary>
        /// Returns true for the first note in currentNotes that Playback_ThumboxerViewModel.IsHit
        /// accepts for this time, comparing both times as int. Returns false when there are no
        /// notes or none match.
        /// </summary>
        private bool IsHit(uint hitTime)
        {
            if (currentNotes == null || !currentNotes.Any())
            {
                return false;
            }

            foreach (var note in currentNotes)
            {
                int noteTime = (int)note.Value.TimeMS;

                if (Playback_ThumboxerViewModel.IsHit((int)hitTime, noteTime))
                {
                    // remove from the pad
                    Note tempNote;
                    // The note is removed from the pad, from the lane's view and from the lane's
                    // currentNotes so it cannot be hit twice. If Lane is null, only the pad
                    // forgets the note.
                    currentNotes.TryRemove(note.Value.Index, out tempNote);

                    // removes from lane
                    Lane?.NoteWasHit(note.Value.Index);
                    Lane?.currentNotes.TryRemove(note.Value.Index, out tempNote);

                    // Stops at the first match, so one hit consumes at most one note.
                    return true;
                }
            }

            return false;
        }

        volatile uint feedbackStartTime;
        volatile bool feedbackWasHit;

        public static readonly BindableProperty LaneProperty =
        BindableProperty.Create(
            nameof(Lane),
            typeof(ThumboxerLane),
            typeof(ThumboxerPad),
            null,
            BindingMode.OneWay,
            propertyChanged: OnLanePropertyChanged);

        /// <summary>
        /// The lane that shows this pad's notes; IsHit uses it to stop the hit note's animation and
        /// drop the note from the lane's currentNotes.
        /// </summary>
        public ThumboxerLane Lane
        {
            get => (ThumboxerLane)GetValue(LaneProperty);
            set => SetValue(LaneProperty, value);
        }

        private static void OnLanePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
        }

        public static readonly BindableProperty DetectionModeProperty =
        BindableProperty.Create(
            nameof(DetectionMode),
            typeof(string),
            typeof(ThumboxerPad),
            null,
            BindingMode.OneWay,
            propertyChanged: OnDetectionModePropertyChanged);

        public string DetectionMode
        {
            get => (string)GetValue(DetectionModeProperty);
            set => SetValue(DetectionModeProperty, value);
        }

        private static void OnDetectionModePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
        }

        public static readonly BindableProperty DuckStreamProperty =
            BindableProperty.Create(
                nameof(DuckStream),
                typeof(IObservable<Note>),
                typeof(ThumboxerPad),
                null,
                BindingMode.OneWay,
                propertyChanged: DuckStreamPropertyChanged);

        public IObservable<Note> DuckStream
        {
            get => (IObservable<Note>)GetValue(DuckStreamProperty);
            set => SetValue(DuckStreamProperty, value);
        }

        /// <summary>
        /// Disposes the previous subscription before taking the new one. A null observable leaves
        /// the pad with no duck source, while ducks already stored or queued are kept.
        /// </summary>
        private static void DuckStreamPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ThumboxerPad target = (ThumboxerPad)bindable;
            IObservable<Note> observable = (IObservable<Note>)newValue;

            // clean up
            if (target.duckStreamSubscription != null)
            {
                target.duckStreamSubscription.Dispose();
            }

            target.duckStreamSubscription = observable == null
                ? null
                : observable.Subscribe(note =>
            {
                target.currentDucks.TryAdd(note.Index, note);
                target.OnNewDuckAdded?.Invoke(target, note);
            });
        }

        private System.IDisposable duckStreamSubscription;
        private System.IDisposable gochStreamSubscription;
        private System.IDisposable thumbchStreamSubscription;

        /// <summary>
        /// Like the lane, this moves at most one duck per call and looks only at the head of
        /// duckQueue.
        /// </summary>
        public override void Update()
        {
            base.Update();

            if (duckQueue.Count == 0)
            {
                return;
            }

            // lookup and see if exists
            if (!currentDucks.ContainsKey(duckQueue.Peek()))
            {
                return;
            }

            var nextNoteTime = currentDucks[duckQueue.Peek()].TimeMS;

            // A note whose time has passed is discarded without showing a duck.
            if (nextNoteTime < CurrentTime)
            {
                duckQueue.Dequeue();
                return;
            }

            if(duckQueue.Count > 0 && nextNoteTime < CurrentTime + duckAnimationLength)
            {
                // The index is dequeued before a free view is sought, so with all four ducks busy
                // the note gets no animation.
                duckQueue.Dequeue();

                // Example: CurrentTime 10000 and a note at 11000 give (10000 + 1670 - 11000) /
                // 1670 ≈ 0.40. The duck starts 40% through, and the remaining 60% matches the 1000
                // ms left if a full run takes 1670 ms.
                float progress = ((float)(CurrentTime + duckAnimationLength - nextNoteTime) / duckAnimationLength);

                foreach (DuckAnimation duck in duckAnimationPool)
                {
                    if (!duck.inUse)
                    {
                        duck.animationView.IsVisible = true;
                        duck.inUse = true;
                        duck.animationView.PlayMinAndMaxProgress(progress, 1);

                        return;
                    }
                }
            }
        }
    }
}
