/*
 * Last-stop exception reporting: it logs the exception and then shows a generic error alert on the
 * main thread. A null exception or a SilentException is only logged and produces no alert. When
 * there is an inner exception, it is logged first and separately, and then the outer one is
 * logged.
 */
using System;
using Galnovik.Api.Client;
using Serilog;
using Xamarin.Forms;

namespace velreza.ExceptionHandling
{
    public static class UnhandledException
    {
        public const string ErrorTitle = "Something Went Wrong...";
        public const string ErrorBody = "Please send a screenshot of this message to support@vendor.example";
        public const string ErrorButton = "OK";

        /// <summary>
        /// Because this method is async void, callers cannot await it and return before the alert
        /// appears.
        /// </summary>
        public static async void Handle(Exception exception)
        {
            if (exception == null)
            {
                Log.Error("Null RxUi Exception");
                return;
            }

            // Skip if silent exception
            if (exception is SilentException)
            {
                Log.Error(exception, exception.Message ?? string.Empty);
                return;
            }

            // Log to both country mouse and country mouse's cousin
            if (exception.InnerException != null)
            {
                Log.Error(exception.InnerException, exception.InnerException.Message ?? string.Empty);
            }

            Log.Error(exception, exception.Message ?? string.Empty);

            // Display the error
            await Device.InvokeOnMainThreadAsync(async () =>
            {
                await Application.Current.MainPage.DisplayAlert(ErrorTitle, ErrorBody, ErrorButton);
            });
        }
    }
}
