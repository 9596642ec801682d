/*
 * Observer that forwards every exception it receives, whether through OnNext or OnError, to
 * UnhandledException.Handle and ignores completion.
 */
using System;

namespace velreza.ExceptionHandling
{
    /**
     * Outermost safety net for RxUI exceptions.
     */

    public class RxUIExHandler : IObserver<Exception>
    {
        public void OnNext(Exception exception)
        {
            UnhandledException.Handle(exception);
        }

        public void OnError(Exception exception)
        {
            UnhandledException.Handle(exception);
        }

        public void OnCompleted()
        {
            return;
        }
    }
}
