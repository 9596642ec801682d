/*
 * Handles unhandled exceptions on Android by logging them through Serilog and, unless they are
 * wrapped in a SilentException, showing an alert. AndroidEnvironmentOnUnhandledException adapts
 * the Android runtime's throwable event, marking it handled so the process is not torn down, then
 * passes it to HandleUnhandledException.
 */
using System;
using Android.App;
using Android.Content;
using Android.Runtime;
using velreza.ExceptionHandling;
using Galnovik.Api.Client;
using Serilog;
using Xamarin.Forms;

namespace velreza.Droid
{
    internal class ExceptionHandler_Droid : UnhandledExceptionHandlerBase
    {
        private Context context;

        public ExceptionHandler_Droid(Context context)
        {
            this.context = context;
        }

        public void AndroidEnvironmentOnUnhandledException(object sender, RaiseThrowableEventArgs e)
        {
            e.Handled = true;
            HandleUnhandledException(e.Exception, "AndroidEnvironmentOnUnhandledException");
        }

        public override void HandleUnhandledException(Exception ex, string methodName)
        {
            // For a SilentException, only the wrapped inner exception is logged and no dialog is
            // shown.
            if(ex is SilentException)
            {
                Log.Error(ex.InnerException, ex.InnerException.Message);
                return;
            }
            if(ex != null)
                Log.Error(ex, ex.Message);
            else
                Log.Error(methodName);

            // The dialog is built on the main thread because this handler can run on any thread;
            // it uses the context given to the constructor.
            Device.BeginInvokeOnMainThread(() => {
                AlertDialog.Builder alertDiag = new AlertDialog.Builder(context);
                alertDiag.SetTitle("Something Went Wrong...");
                alertDiag.SetMessage("Please send a screenshot of this message to support@company.example");
                alertDiag.SetPositiveButton("OK", (senderAlert, args) => {
                    alertDiag.Dispose();
                });
                Dialog diag = alertDiag.Create();
                diag.Show();
             });
        }
    }
}
