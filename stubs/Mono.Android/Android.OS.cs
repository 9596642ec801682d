// Stand-in for Mono.Android's Android.OS: the build version (VELREZA_ANDROID_SDK), Bundle, and the
// main loop (Looper + Handler) that runs posted actions and due timers in order on its thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Android.Runtime;

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        Q = 29
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>The phone's API level: VELREZA_ANDROID_SDK, default 33; read on each access.</summary>
            public static BuildVersionCodes SdkInt =>
                (BuildVersionCodes)(int.TryParse(Environment.GetEnvironmentVariable("VELREZA_ANDROID_SDK"), out var sdk) ? sdk : 33);
        }
    }

    public class Bundle : Java.Lang.Object
    {
    }

    /// <summary>
    /// A thread's message loop. Prepare() gives the calling thread its Looper (the first one, or the
    /// first after the main one quit, becomes MainLooper); Loop() runs its queue until Quit().
    /// </summary>
    public sealed class Looper : Java.Lang.Object
    {
        [ThreadStatic]
        static Looper current;
        static volatile Looper main;
        static readonly Stopwatch clock = Stopwatch.StartNew();

        readonly object gate = new object();
        readonly List<(long due, Action action)> queue = new List<(long, Action)>();
        volatile bool quitting;

        Looper()
        {
        }

        public static Looper MainLooper => main;

        public static Looper MyLooper() => current;

        public static void Prepare()
        {
            if (current != null && !current.quitting)
                throw new InvalidOperationException("Only one Looper may be created per thread");
            current = new Looper();
            if (main == null || main.quitting)
                main = current;
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(current));
        }

        /// <summary>Runs the calling thread's queue until Quit(); blocks. An exception that no
        /// AndroidEnvironment.UnhandledExceptionRaiser handler marks Handled ends it and is rethrown.</summary>
        public static void Loop()
        {
            var me = current ?? throw new InvalidOperationException("No Looper; Looper.Prepare() wasn't called on this thread.");
            try
            {
                while (me.Next(out var action))
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex) when (AndroidEnvironment.RaiseUnhandled(ex))
                    {
                    }
                }
            }
            finally
            {
                // An exception no handler took ends the loop, as it ends the app on the phone.
                me.Quit();
            }
        }

        /// <summary>Ends Loop(); actions still queued are dropped.</summary>
        public void Quit()
        {
            lock (gate)
            {
                quitting = true;
                queue.Clear();
                Monitor.PulseAll(gate);
            }
        }

        internal bool IsCurrentThread => current == this;

        internal bool Enqueue(Action action, long delayMillis)
        {
            lock (gate)
            {
                if (quitting)
                    return false;
                long due = clock.ElapsedMilliseconds + Math.Max(0, delayMillis);
                // Kept in order of due time; actions due at the same time run in the order posted.
                int i = queue.Count;
                while (i > 0 && queue[i - 1].due > due)
                    i--;
                queue.Insert(i, (due, action));
                Monitor.PulseAll(gate);
                return true;
            }
        }

        bool Next(out Action action)
        {
            lock (gate)
            {
                while (!quitting)
                {
                    if (queue.Count == 0)
                    {
                        Monitor.Wait(gate);
                        continue;
                    }
                    long wait = queue[0].due - clock.ElapsedMilliseconds;
                    if (wait <= 0)
                    {
                        action = queue[0].action;
                        queue.RemoveAt(0);
                        return true;
                    }
                    Monitor.Wait(gate, (int)Math.Min(wait, int.MaxValue));
                }
                action = null;
                return false;
            }
        }
    }

    /// <summary>Posts actions to a Looper's queue.</summary>
    public class Handler : Java.Lang.Object
    {
        readonly Looper looper;

        public Handler()
            : this(Looper.MyLooper() ?? throw new InvalidOperationException("Can't create handler inside thread that has not called Looper.Prepare()"))
        {
        }

        public Handler(Looper looper)
        {
            this.looper = looper ?? throw new ArgumentNullException(nameof(looper));
        }

        public bool Post(Action action) => looper.Enqueue(action, 0);

        public bool PostDelayed(Action action, long delayMillis) => looper.Enqueue(action, delayMillis);
    }

    /// <summary>The main thread's SynchronizationContext, as on the phone: awaits resume on the Looper.</summary>
    sealed class LooperSynchronizationContext : SynchronizationContext
    {
        readonly Looper looper;

        public LooperSynchronizationContext(Looper looper)
        {
            this.looper = looper;
        }

        public override SynchronizationContext CreateCopy() => this;

        public override void Post(SendOrPostCallback d, object state) => looper.Enqueue(() => d(state), 0);

        public override void Send(SendOrPostCallback d, object state)
        {
            if (looper.IsCurrentThread)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                if (!looper.Enqueue(() =>
                {
                    try { d(state); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                }, 0))
                    throw new InvalidOperationException("The Looper has quit.");
                done.Wait();
                if (error != null)
                    throw error;
            }
        }
    }
}
