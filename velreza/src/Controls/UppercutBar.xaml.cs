/*
 * Shows incoming notes as up to three pooled Lottie animations and judges Pad.Four punches against
 * them. Notes come in through the base class's OnNewNoteAdded event and wait in a queue. Each
 * Update call either drops a note whose time has passed, or starts a note that is now within
 * LaneTimeLength of CurrentTime on a free pooled view, part-way through the animation. A finished
 * animation frees its lane and pushes a Pad.Off note into NoteStream. Punches from the OnGOch
 * observable are checked against the base class's currentNotes on the main thread, and a good-hit
 * or bad-hit animation plays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;
using Galnovik.Services.HeadUnit.Data;
using velreza.ViewModels;
using Lottie.Forms;
using Prism.Navigation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{   
    /// <summary>
    /// Component for displaying, and handling, gameplay lanes, and the animations for those lanes
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UppercutBar : ThumboxerComponentBase
    {
        /// <summary>
        /// OneWayToSource, so the Command built in the constructor is pushed out to whatever is
        /// bound here, letting the binding source clear the queue.
        /// </summary>
        public static BindableProperty ResetQueueProperty = BindableProperty.Create(nameof(ResetQueue), typeof(ICommand), typeof(ThumboxerLane), defaultBindingMode: BindingMode.OneWayToSource);
        /// <summary>
        /// Milliseconds of look-ahead: a note is shown once its time is less than CurrentTime plus
        /// this value. The default of 1250 gives the note animations a speed of 1.
        /// </summary>
        public static BindableProperty LaneTimeLengthProperty = BindableProperty.Create(nameof(LaneTimeLength), typeof(ushort), typeof(UppercutBar), (ushort)1250, propertyChanged: LaneTimeLengthPropertyChanged);
        /// <summary>
        /// Defaults to true, so the changed handler runs when a binding first sets it to false.
        /// </summary>
        public static BindableProperty IsPausedProperty = BindableProperty.Create(nameof(IsPaused), typeof(bool), typeof(UppercutBar), true, propertyChanged: IsPausedPropertyChanged);
        public static BindableProperty NoteStreamProperty = BindableProperty.Create(nameof(NoteStream), typeof(Subject<Note>), typeof(UppercutBar), default(Subject<Note>));
        public static BindableProperty OnGOchProperty = BindableProperty.Create(nameof(OnGOch), typeof(IObservable<Note>), typeof(UppercutBar), default(IObservable<Note>), propertyChanged: OnGOchPropertyChanged);

        /// <summary>
        /// One pooled note view, with the Index of the note it is showing (null when free); inUse
        /// marks it as taken.
        /// </summary>
        private class AnimatedLane 
        {
            public bool inUse;
            public ushort? noteId;
            public AnimationView animationView;
        }

        private AnimationView goodHitAnimation;
        private AnimationView badHitAnimation;

        /// <summary>
        /// Notes in the order the base class raised them; Update only ever looks at the head, so
        /// the order must follow note time.
        /// </summary>
        private Queue<Note> noteQueue = new Queue<Note>();
        /// <summary>
        /// Fixed at three entries by the constructor, so at most three notes can be on screen at
        /// once.
        /// </summary>
        private List<AnimatedLane> lanePool = new List<AnimatedLane>();

        public UppercutBar()
        {
            InitializeComponent();

            for(int i = 0; i < 3; ++i)
            {
                // Speed is 1250 divided by LaneTimeLength, e.g. 2500 gives 0.5.
                // LaneTimeLengthPropertyChanged keeps this in step later.
                var animationView = new AnimationView
                {
                    Speed = (float) 1250 / LaneTimeLength,
                    Animation = "UppercutNote.json",
                    AnimationSource = AnimationSource.AssetOrBundle,
                    AutoPlay = false,
                    TranslationY = -2.3,
                    Scale = 1.7,
                    IsVisible = false
                };

                var newAnimatedLane = new AnimatedLane
                {
                    animationView = animationView
                };

                // A lane is released here when its animation plays to the end, or in NoteWasHit
                // when the note is hit.
                newAnimatedLane.animationView.OnFinishedAnimation += (_, args) =>
                {
                    newAnimatedLane.animationView.IsVisible = false;
                    newAnimatedLane.inUse = false;
                    newAnimatedLane.noteId = null;
                    // Tells NoteStream subscribers, if any are bound, that a note left the bar.
                    NoteStream?.OnNext(new Note(0, 0, Pad.Off, false, 0, false, null, null, null, null, null, false));
                };

                lanePool.Add(newAnimatedLane);

                Children.Add(animationView);
                Grid.SetRow(animationView, 1);
                Grid.SetRowSpan(animationView, 2);
            }

            goodHitAnimation = new AnimationView
            {
                Speed = 0.5f,
                Animation = "UppercutGoodHit.json",
                AnimationSource = AnimationSource.AssetOrBundle,
                AutoPlay = false,
                TranslationY = -2.3,
                Scale = 1.7,
                IsVisible = false
            };
            Children.Add(goodHitAnimation);
            Grid.SetRow(goodHitAnimation, 1);
            Grid.SetRowSpan(goodHitAnimation, 2);

            badHitAnimation = new AnimationView
            {
                Speed = 0.5f,
                Animation = "UppercutBadHit.json",
                AnimationSource = AnimationSource.AssetOrBundle,
                AutoPlay = false,
                TranslationY = -2.3,
                Scale = 1.7,
                IsVisible = false
            };
            Children.Add(badHitAnimation);
            Grid.SetRow(badHitAnimation, 1);
            Grid.SetRowSpan(badHitAnimation, 2);

            // Pushes the target dot down by 55% of its own height, e.g. 40 high gives 22. This
            // reruns on every resize.
            targetDot.SizeChanged += (_, args) =>
            {
                targetDot.TranslationY = targetDot.Height * 0.55;
            };

            OnNewNoteAdded += (_, newNote) => {
                noteQueue.Enqueue(newNote);
            };

            // Only the pending queue is cleared; lanes already playing keep running.
            ResetQueue = new Command(() =>
            {
                noteQueue.Clear();  
            });
        }

        public override void Update()
        {
            base.Update();

            if(noteQueue.Count == 0)
                return;

            // Only the head is checked, so one note at most is dropped or started per Update call.
            uint noteTime = noteQueue.Peek().TimeMS;
            // A note whose time has already passed is discarded without being shown; a backlog is
            // worked off one note per call.
            if(noteTime < CurrentTime)
            {
                noteQueue.Dequeue();
                return;
            }

            if(noteQueue.Count > 0 && noteTime < (CurrentTime + LaneTimeLength))
            {
                var note = noteQueue.Dequeue();

                // Takes the first free lane. If all three are busy, the dequeued note is never
                // shown.
                foreach(var lane in lanePool)
                {
                    if(!lane.inUse)
                    {                                      
                        lane.animationView.IsVisible = true;
                        lane.inUse = true;
                        lane.noteId = note.Index;

                        // Starting fraction. It equals one minus (time left to the note) divided
                        // by LaneTimeLength. E.g. LaneTimeLength 1250, CurrentTime 10000, note at
                        // 11000 gives 250/1250 = 0.2, so 80% of the animation remains.
                        var progress = (float)(CurrentTime + LaneTimeLength - noteTime) / LaneTimeLength;
                        lane.animationView.PlayMinAndMaxProgress(progress, 1);
                        break;
                    }
                }
            }
        }

        public ICommand ResetQueue
        {
            get => (ICommand) GetValue(ResetQueueProperty);
            set => SetValue(ResetQueueProperty, value);
        }

        public ushort LaneTimeLength
        {
            get => (ushort) GetValue(LaneTimeLengthProperty);
            set => SetValue(LaneTimeLengthProperty, value);
        }

        /// <summary>
        /// Rescales the speed of the pooled note views only; the hit animations keep their 0.5.
        /// </summary>
        static void LaneTimeLengthPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if(bindable is UppercutBar target && newValue is ushort lanelength)
            {
                foreach(var lane in target.lanePool)
                {
                    lane.animationView.Speed = (float) 1250 / lanelength;
                }
            }
        }

        public bool IsPaused
        {
            get => (bool) GetValue(IsPausedProperty);
            set => SetValue(IsPausedProperty, value); 
        }

        /// <summary>
        /// Only lanes marked inUse are paused or resumed; free lanes and the hit animations are
        /// left alone.
        /// </summary>
        static void IsPausedPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if(bindable is UppercutBar target && newValue != oldValue)
            {
                bool isPaused = (bool) newValue;
                foreach(var lane in target.lanePool)
                {
                    if(isPaused && lane.inUse)
                    {
                        lane.animationView.PauseAnimation();
                    }
                    else if(!isPaused && lane.inUse)
                    {
                        lane.animationView.ResumeAnimation();
                    }
                }
            }
        }

        public Subject<Note> NoteStream
        {
            get => (Subject<Note>) GetValue(NoteStreamProperty);
            set => SetValue(NoteStreamProperty, value);
        }

        public IObservable<Note> OnGOch
        {
            get => (IObservable<Note>) GetValue(OnGOchProperty);
            set => SetValue(OnGOchProperty, value);
        }

        IDisposable gochStreamSubscription;
        /// <summary>
        /// Disposes any earlier subscription before subscribing to the new observable. A null value
        /// only unsubscribes.
        /// </summary>
        static void OnGOchPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var target = (UppercutBar) bindable;
            var gochStream = (IObservable<Note>)newValue;

            target?.gochStreamSubscription?.Dispose(); //unsubscribe to old observable if the value was changed...

            if(target != null && gochStream != null)
            {
                target.gochStreamSubscription = gochStream
                    .Subscribe(punch =>
                    {
                        // Only Pad.Four punches are judged; all other pads are ignored by this
                        // bar.
                        if(punch.Pad == Pad.Four)
                        {
                            // The observable may fire off the UI thread. Both the judging and the
                            // view changes run on the main thread, so currentNotes and lanePool
                            // are touched from the same thread as Update's UI work.
                            Device.BeginInvokeOnMainThread(() => {
                                if (target.IsHit(punch.TimeMS))
                                {
                                    target.goodHitAnimation.IsVisible = true;
                                    target.goodHitAnimation.PlayAnimation();
                                }
                                else
                                {
                                    target.badHitAnimation.IsVisible = true;
                                    target.badHitAnimation.PlayAnimation();
                                }
                            });
                        }
                    });
            }
        }
        /// <summary>
        /// Returns true for the first entry in currentNotes that Playback_ThumboxerViewModel.IsHit
        /// accepts for this time. That note's lane is cleared and the entry removed, so the same
        /// note cannot be hit twice.
        /// </summary>
        private bool IsHit(uint hitTime)
        {                
            if(currentNotes != null && currentNotes.Any())
            {
                foreach(KeyValuePair<ushort, Note> keyValuePair in currentNotes)
                {
                    // Both times are cast to int before the window check.
                    if(Playback_ThumboxerViewModel.IsHit((int)hitTime, (int)keyValuePair.Value.TimeMS))
                    {
                        NoteWasHit(keyValuePair.Value.Index);
                        Note note;
                        // The key is taken to be the note's Index, the same id NoteWasHit matches
                        // on.
                        currentNotes.TryRemove(keyValuePair.Value.Index, out note);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Stops, hides and frees the lane showing the note with this Index. With no match it does
        /// nothing, and it returns after the first match.
        /// </summary>
        public void NoteWasHit(ushort id)
        {
            foreach(var lane in lanePool)
            {
               if(lane.noteId.HasValue && lane.noteId.Value == id) 
               {
                    lane.animationView.StopAnimation();
                    lane.animationView.IsVisible = false;
                    lane.noteId = null;
                    lane.inUse = false;
                    return;
               }  
            }
        }
    }
}
