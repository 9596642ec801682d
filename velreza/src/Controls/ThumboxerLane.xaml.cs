/*
 * Draws up to four falling-note animations for one lane of the rhythm view, fed by notes that the
 * base component announces through OnNewNoteAdded. Notes are queued in arrival order, and each
 * Update call looks only at the head of the queue. A head whose time has passed is discarded. A
 * head that falls inside the LaneTimeLength window goes to the first idle pooled AnimationView,
 * which starts part way through so its position matches the note's remaining time. A slot is
 * released when its animation finishes, which also publishes a Note on NoteStream, or when
 * NoteWasHit matches its note index. Changes to LaneTimeLength, IsPaused and UseOnMomentStop are
 * applied to every pooled view.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Input;
using Lottie.Forms;
using Prism;
using Serilog;
using Galnovik.Services.HeadUnit;
using Galnovik.Services.HeadUnit.Data;
using Xamarin.Forms.Shapes;
using Xamarin.Forms;
using System.Windows;
using System.Reactive.Subjects;
using velreza.ViewModels;
using Galnovik.Services;

#pragma warning disable CS4014

namespace velreza.Controls
{   
    public class ThumboxerLane : ThumboxerComponentBase
    {
        /// <summary>
        /// One pooled animation slot. inUse and noteId are set together when a note is assigned and
        /// cleared together on every release path, so noteId is non-null only while inUse is true.
        /// </summary>
        private class AnimatedLane
        {
            public bool inUse = false;
            public ushort? noteId;
            public AnimationView animationView;
        }


        /// <summary>
        /// OneWayToSource: the control creates the command in its constructor and pushes it out to
        /// the bound source, so a view model can clear the pending notes. The null default is
        /// replaced during construction.
        /// </summary>
        public static readonly BindableProperty ResetQueueProperty =
            BindableProperty.Create(
            nameof(ResetQueue),
            typeof(ICommand),
            typeof(ThumboxerLane),
            null,
            BindingMode.OneWayToSource,
            propertyChanged: null);

        /// <summary>
        /// Milliseconds a note spends travelling the lane. It sets both the look-ahead window in
        /// Update and the playback speed of every pooled view.
        /// </summary>
        public static readonly BindableProperty LaneTimeLengthProperty =
            BindableProperty.Create(
            nameof(LaneTimeLength),
            typeof(ushort),
            typeof(ThumboxerLane),
            (ushort)1000,
            BindingMode.OneWay,
            propertyChanged: LaneTimeLengthPropertyChanged);

        public static readonly BindableProperty IsPausedProperty =
            BindableProperty.Create(
            nameof(IsPaused),
            typeof(bool),
            typeof(ThumboxerLane),
            true,
            BindingMode.OneWay,
            propertyChanged: IsPausedPropertyChanged);

        public static readonly BindableProperty UseOnMomentStopProperty =
            BindableProperty.Create(
            nameof(UseOnMomentStop),
            typeof(bool),
            typeof(ThumboxerLane),
            false,
            BindingMode.OneWay,
            propertyChanged: UseOnMomentStopPropertyChanged);

        public static readonly BindableProperty NoteStreamProperty =
            BindableProperty.Create(
            nameof(NoteStream),
            typeof(Subject<Note>),
            typeof(ThumboxerLane),
            null,
            BindingMode.OneWay,
            propertyChanged: NoteStreamPropertyChanged);

        /// <summary>
        /// The constructor fills this with four entries. If all four are busy when a note becomes
        /// due, Update drops that note.
        /// </summary>
        private List<AnimatedLane> lanePool = new List<AnimatedLane>();

        /// <summary>
        /// Notes wait here in the order OnNewNoteAdded delivered them. Update inspects only the
        /// head, so a note queued behind a later-timed head waits until the head leaves.
        /// </summary>
        private Queue<Note> noteQueue = new Queue<Note>();
        
        public ICommand ResetQueue
        {
            get => (ICommand)GetValue(ResetQueueProperty);
            set => SetValue(ResetQueueProperty, value);
        }

        public ushort LaneTimeLength
        {
            get => (ushort)GetValue(LaneTimeLengthProperty);
            set => SetValue(LaneTimeLengthProperty, value);
        }

        private static void LaneTimeLengthPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ThumboxerLane target = (ThumboxerLane)bindable;

            if (target != null)
            {
                ushort value = (ushort)newValue;

                foreach(var animatedLane in target.lanePool)
                {
                    // Scales playback so one full run lasts LaneTimeLength ms: 1000 gives speed 1
                    // and 2000 gives 0.5. This runs only when the property changes, so views keep
                    // the speed AnimationView starts with until the first change.
                    animatedLane.animationView.Speed = 1000f / value;
                }
            }
        }

        public bool IsPaused
        {
            get => (bool)GetValue(IsPausedProperty);
            set => SetValue(IsPausedProperty, value);
        }

        private static void IsPausedPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ThumboxerLane target = (ThumboxerLane)bindable;

            if (target != null && newValue != oldValue)
            {
                bool value = (bool)newValue;


                // Only slots with a note in flight are paused or resumed; idle slots stay stopped
                // and hidden.
                foreach(var animatedLane in target.lanePool)
                {
                    // pause
                    if(value && animatedLane.inUse)
                    {
                        animatedLane.animationView.PauseAnimation();
                    }
                    // resume already in-play animation
                    else if(!value && animatedLane.inUse)
                    {
                        animatedLane.animationView.ResumeAnimation();
                    }
                }
            }
        }

        public bool UseOnMomentStop
        {
            get => (bool)GetValue(UseOnMomentStopProperty);
            set => SetValue(UseOnMomentStopProperty, value);
        }

        /// <summary>
        /// OnMomentStop and normal version share the same implementation. only difference is animation file name.
        /// including on moment stop means we only need one set of code to update.
        /// </summary>
        private static void UseOnMomentStopPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ThumboxerLane target = (ThumboxerLane)bindable;

            if (target != null && newValue != oldValue)
            {
                // reset data
                target.ResetQueue.Execute(null);

                // Queued notes were scheduled for the old animation. Clearing the queue and then
                // every slot leaves nothing in flight when the file is swapped.
                foreach (var animatedLane in target.lanePool)
                {
                    // reset view
                    animatedLane.animationView.IsVisible = false;
                    animatedLane.animationView.StopAnimation();
                    animatedLane.inUse = false;
                    animatedLane.noteId = null;
                    animatedLane.animationView.Animation = ((bool)newValue)
                        ? "OnMomentStopNote.json"
                        : "LBGoPunchTrackRunwayLight.json";
                }
            }
        }

        public ThumboxerLane() : base()
        {
            // The four views are created once and reused. Each is added to Children so it is laid
            // out, and stays hidden until Update assigns it a note.
            for (var i = 0; i < 4; i++)
            {
                var newLaneAnimation = new AnimationView
                {
                    Animation = "LBGoPunchTrackRunwayLight.json",
                    AnimationSource = AnimationSource.AssetOrBundle,
                    Scale = 2,
                    TranslationY = -6,
                    TranslationX = -2.5,
                    AutoPlay = false,
                    IsVisible = false
                };

                AnimatedLane newAnimatedLane = new AnimatedLane()
                {
                    animationView = newLaneAnimation
                };

                // Runs when a view plays to its end. The slot is freed for reuse and, if
                // NoteStream is bound, a Note with index 0, time 0, the default pad and SawGreen
                // false is published on it.
                newAnimatedLane.animationView.OnFinishedAnimation += (_, args) =>
                {
                    newAnimatedLane.animationView.IsVisible = false;
                    newAnimatedLane.inUse = false;
                    newAnimatedLane.noteId = null;
                    NoteStream?.OnNext(new Note(
                    index: 0,
                    timeMS: 0,
                    pad: default(Galnovik.Services.HeadUnit.Data.Pad),
                    sawGreen: false,
                    giveaway: false
                    ));
                };

                lanePool.Add(newAnimatedLane);
                Children.Add(newLaneAnimation);
            }

            // The base class raises this for each new note; this handler is the only place notes
            // enter noteQueue.
            OnNewNoteAdded += (_, newNote) =>
            {
                noteQueue.Enqueue(newNote);
            };

            ResetQueue = new Command(() =>
            {
                noteQueue.Clear();
            });
        }

        /// <summary>
        /// Each call moves at most one note, either discarding it or starting it on a view, so
        /// several due notes take several calls.
        /// </summary>
        public override void Update()
        {
            base.Update();

            // reset on empty
            if (noteQueue.Count == 0)
            {
                return;
            }

            var nextNote = noteQueue.Peek();

            // A note whose time has already passed can no longer travel the lane. It is discarded,
            // and only one is removed per call.
            if (nextNote.TimeMS < CurrentTime)
            {
                noteQueue.Dequeue();
                return;
            }

            // Window test: with CurrentTime 5000 and LaneTimeLength 1000, a note at 5600 qualifies
            // while one at 6200 waits. A LaneTimeLength of 0 admits no note.
            if (noteQueue.Count > 0 && nextNote.TimeMS < CurrentTime + LaneTimeLength)
            {
                // The note is dequeued before a free slot is sought, so it is lost if all four
                // views are busy.
                Note note = noteQueue.Dequeue();

                foreach (AnimatedLane lane in lanePool)
                {
                    if (!lane.inUse)
                    {
                        lane.animationView.IsVisible = true;
                        lane.inUse = true;
                        lane.noteId = note.Index;

                        // grab point right away
                        float progress = ((float)(CurrentTime + LaneTimeLength - nextNote.TimeMS) / LaneTimeLength);

                        lane.animationView.PlayMinAndMaxProgress(progress, 1);

                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Called when one of this lane's notes is judged a hit. It frees the first slot showing
        /// that note index, or does nothing if no slot has it, for example after its animation has
        /// already finished.
        /// </summary>
        public void NoteWasHit(ushort id)
        {
            foreach (AnimatedLane lane in lanePool)
            {
                if (lane.noteId != null && lane.noteId.Value == id)
                {
                    lane.animationView.StopAnimation();
                    lane.animationView.IsVisible = false;
                    lane.noteId = null;
                    lane.inUse = false;

                    return;
                }
            }
        }

        /// <summary>
        /// Receives a Note each time a lane animation plays to its end; nothing is published while
        /// this property is unbound.
        /// </summary>
        public Subject<Note> NoteStream
        {
            get =>
                (Subject<Note>)GetValue(NoteStreamProperty);
            set =>
                SetValue(NoteStreamProperty, value);
        }

        private static void NoteStreamPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
        }
    }
}
