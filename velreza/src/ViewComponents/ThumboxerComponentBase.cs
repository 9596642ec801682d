/*
 * Keeps a dictionary of notes keyed by index, filled from the observable bound to Notes and pruned
 * as CurrentTime advances. Binding a new observable disposes the previous subscription. Each
 * received note is added unless its index is already stored, and is then announced through
 * OnNewNoteAdded. Each CurrentTime change calls the overridable Update, then on a pool task
 * removes notes too far behind the current time; for a ThumboxerPad, each removed note is
 * republished on its stream with the last argument false.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

using Galnovik.Services.HeadUnit.Data;

using velreza.ViewModels;

using Xamarin.Forms;

namespace velreza.Controls
{
    public class ThumboxerComponentBase : Grid
    {
        public event EventHandler<Note> OnNewNoteAdded = null;
        /// <summary>
        /// Concurrent because notes are added in the subscription callback and removed on a pool
        /// task.
        /// </summary>
        public readonly ConcurrentDictionary<ushort, Note> currentNotes = new ConcurrentDictionary<ushort, Note>();


        public IObservable<Note> Notes
        {
            get => (IObservable<Note>)GetValue(NotesProperty);
            set => SetValue(NotesProperty, value);
        }

        public static BindableProperty NotesProperty
            = BindableProperty.Create(
                propertyName: "Notes",
                returnType: typeof(IObservable<Note>),
                declaringType: typeof(ThumboxerComponentBase),
                defaultValue: null,
                defaultBindingMode: BindingMode.TwoWay,
                propertyChanged: NotesPropertyChanged);

        private IDisposable noteSubscription;

        private static void NotesPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var target = (ThumboxerComponentBase)bindable;
            var newx = (IObservable<Note>)newValue;

            if (target.noteSubscription != null)
            {
                target.noteSubscription.Dispose();
            }

            // A null observable leaves no subscription. TryAdd ignores a repeated index, yet the
            // event still fires for that note.
            target.noteSubscription = newx?.Subscribe(note =>
            {
                target.currentNotes.TryAdd(note.Index, note);
                target.OnNewNoteAdded?.Invoke(target, note);
            });
        }

        public uint CurrentTime
        {
            get => (uint)GetValue(CurrentTimeProperty);
            set => SetValue(CurrentTimeProperty, value);
        }

        public static BindableProperty CurrentTimeProperty
            = BindableProperty.Create(
                propertyName: "CurrentTime",
                returnType: typeof(uint),
                declaringType: typeof(ThumboxerComponentBase),
                defaultValue: (uint)0,
                defaultBindingMode: BindingMode.TwoWay,
                propertyChanged: CurrentTimePropertyChanged);

        private static async void CurrentTimePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var component = (ThumboxerComponentBase)bindable;
            // Update runs on the setter's thread before pruning starts.
            component.Update();
            await component.RemoveOldNotes();
        }

        private Task RemoveOldNotes()
        {
            return Task.Run(() =>
            {
                // Example: with CurrentTime 5000 and an allowance of A, every note with TimeMS
                // below 5000 minus A is removed. CurrentTime is read inside the task, so it may
                // already hold a newer value.
                var unusedNotes = currentNotes.Values.Where(note => note.TimeMS < (int)CurrentTime - Playback_ThumboxerViewModel.POST_PUNCH_ALLOWANCE).ToArray();
                foreach (var note in unusedNotes)
                {
                    // If another prune already removed this index, removedNote is null and nothing
                    // is republished.
                    currentNotes.TryRemove(note.Index, out var removedNote);

                    if (removedNote != null && this is ThumboxerPad thumboxerPad)
                    {
                        thumboxerPad.thumbchStream.OnNext(new Note(removedNote.Index, removedNote.TimeMS, removedNote.Pad, false));
                    }
                }
            });
        }

        /// <summary>
        /// Empty hook for subclasses, called on each CurrentTime change.
        /// </summary>
        public virtual void Update()
        {

        }
    }
}
