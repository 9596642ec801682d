/*
 * Base class for platform handlers of unhandled exceptions. Its two public methods match the
 * handler signatures of AppDomain.UnhandledException and TaskScheduler.UnobservedTaskException.
 * Each forwards the exception to the abstract HandleUnhandledException together with the name of
 * its source.
 */
using System;
using System.Threading.Tasks;

namespace velreza.ExceptionHandling
{
    public abstract class UnhandledExceptionHandlerBase
    {
        public abstract void HandleUnhandledException(Exception ex, string methodName);

        public void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                HandleUnhandledException((Exception)e.ExceptionObject, "CurrentDomainOnUnhandledException");
            }
            catch
            {
                // If the cast or the first call throws, the handler is called again with a null
                // exception, so implementations must accept null.
                HandleUnhandledException(null, "CurrentDomainOnUnhandledException");
            }
        }

        public void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // SetObserved marks the task exception as handled so the runtime does not escalate it.
            if (e != null) e.SetObserved();
            HandleUnhandledException(e.Exception, "TaskSchedulerOnUnobservedTaskException");
        }
    }
}
