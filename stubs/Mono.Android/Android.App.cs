// Stand-in for Mono.Android's Android.App: Activity (with the system's side of its lifecycle, for the
// host program), Application.Context, AlertDialog/Dialog (headless: a shown dialog is handed to Dialog.Shown, where
// the Xamarin.Forms platform lists it with the pages' dialogs), the manifest attributes.
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
    public class Activity : Context
    {
        /// <summary>The intent the activity was started with: the host program sets it before the create.</summary>
        public Intent Intent { get; set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        // The system's side of the lifecycle: the host program calls these, in Android's order,
        // on the main Looper's thread.
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        public void PerformStart() => OnStart();

        public void PerformResume() => OnResume();

        public void PerformPause() => OnPause();

        public void PerformStop() => OnStop();
    }

    public class Application : Context
    {
        static readonly Application context = new Application();

        /// <summary>The application's context.</summary>
        public static Context Context => context;
    }

    public class Dialog : Java.Lang.Object
    {
        /// <summary>Headless: raised when a dialog is shown, for the platform to list it.</summary>
        public static event Action<Dialog> Shown;

        public Dialog(Context context)
        {
        }

        public void Show() => Shown?.Invoke(this);
    }

    public class AlertDialog : Dialog
    {
        readonly EventHandler<DialogClickEventArgs> positive;

        AlertDialog(Builder builder)
            : base(builder.context)
        {
            Title = builder.title;
            Message = builder.message;
            PositiveButton = builder.positiveText;
            positive = builder.positive;
        }

        public string Title { get; }

        public string Message { get; }

        public string PositiveButton { get; }

        /// <summary>The user taps the positive button.</summary>
        public void ClickPositive() => positive?.Invoke(this, new DialogClickEventArgs(-1));

        public class Builder : Java.Lang.Object
        {
            internal readonly Context context;
            internal string title, message, positiveText;
            internal EventHandler<DialogClickEventArgs> positive;

            public Builder(Context context)
            {
                this.context = context;
            }

            public Builder SetTitle(string title)
            {
                this.title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                this.message = message;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                positiveText = text;
                positive = handler;
                return this;
            }

            public AlertDialog Create() => new AlertDialog(this);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
    }
}
