// Stand-in for Mono.Android's Android.Runtime: the unhandled-exception event of the main loop.
using System;

namespace Android.Runtime
{
    public class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public bool Handled { get; set; }

        public Exception Exception { get; }
    }

    public static class AndroidEnvironment
    {
        /// <summary>Raised when code run by the main Looper throws; unless a handler sets Handled, the loop ends with the exception.</summary>
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        internal static bool RaiseUnhandled(Exception exception)
        {
            var args = new RaiseThrowableEventArgs(exception);
            UnhandledExceptionRaiser?.Invoke(null, args);
            return args.Handled;
        }
    }
}
