/*
 * Extension method that adds a continuation which runs only when the task faults and logs each
 * inner exception. The exceptions are not rethrown, and the caller does not wait for the task.
 */
using System.Threading.Tasks;
using Serilog;

namespace velreza.ExceptionHandling
{
    public static class TaskContinuations
    {
        public static void LogExceptions(this Task task)
        {
            task.ContinueWith(t =>
                {
                    foreach (var ex in t.Exception.Flatten().InnerExceptions)
                    {
                        Log.Error(ex, ex.Message);
                    }
                },
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
