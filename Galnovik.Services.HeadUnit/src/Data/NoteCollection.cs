/*
 * Collects notes that may arrive out of order and releases them to subscribers strictly by index,
 * starting at 0. A note is held back until every lower index has arrived. QueueAdd stores a note
 * and schedules a pass on the thread pool. Each pass, under one lock, pushes every consecutive
 * stored note to all current observers. Enumeration yields only notes already released, and
 * Dispose completes the observers and turns later adds into no-ops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;

namespace Galnovik.Services.HeadUnit.Data {
    public class NoteCollection : IObservable<Note>, IEnumerable<Note>, IDisposable {
        readonly ConcurrentDictionary<uint, Note> notes = new ConcurrentDictionary<uint, Note>();

        readonly object queueLock = new object();
        /// <summary>
        /// Index of the next note to release, which is also the number of notes released so far.
        /// </summary>
        ushort nextNoteIndex = 0;
        public ushort NoteCount { get { return nextNoteIndex; } }

        ConcurrentDictionary<IObserver<Note>, IDisposable> observers = new ConcurrentDictionary<IObserver<Note>, IDisposable>();

        bool isDisposed;
        readonly object isDisposedLock = new object();

        /// <summary>
        /// A note whose index is already stored is ignored and schedules no pass.
        /// </summary>
        public void QueueAdd(Note note) {
            if (isDisposed) {
                return;
            }

            if (notes.TryAdd(note.Index, note)) {
                Task.Run(() => QueueReady());
            }
        }

        void QueueReady() {
            lock (queueLock) {
                // Example: with notes 0, 1 and 3 stored and the counter at 0, this pushes 0 and 1
                // and stops at 2; note 3 waits until 2 arrives.
                while (notes.ContainsKey(nextNoteIndex)) {
                    var note = notes[nextNoteIndex];
                    nextNoteIndex++;
                    foreach (var observer in observers.Keys) {
                        observer.OnNext(note);
                    }
                }
            }
        }

        public IDisposable Subscribe(IObserver<Note> observer) {
            var unsubscriber = Disposable.Create(() => {
                observers.TryRemove(observer, out var _);
            });

            // Subscribing an observer that is already registered returns null and keeps the first
            // registration.
            if (!observers.TryAdd(observer, unsubscriber)) {
                return null;
            }

            return unsubscriber;
        }

        public IEnumerator<Note> GetEnumerator() {
            return ToEnumerable().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return ToEnumerable().GetEnumerator();
        }

        public IEnumerable<Note> ToEnumerable() {
            // Gives the released notes, the first NoteCount indices, in index order.
            return Enumerable.Range(0, nextNoteIndex).Select(i => notes[(uint)i]);
        }

        public void Dispose() {
            lock (isDisposedLock) {
                if (isDisposed) { return; }
                isDisposed = true;
            }

            foreach (var observer in observers.Keys) {
                observer.OnCompleted();
            }
            observers.Clear();
        }
    }
}
