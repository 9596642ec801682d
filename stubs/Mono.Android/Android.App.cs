// Stand-in for Mono.Android's Android.App: Activity (with the system's side of its lifecycle, for the
// host program), Application.Context, AlertDialog/Dialog (headless: nothing is shown), the manifest attributes.
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
    public class Activity : Context
    {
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
        public Dialog(Context context)
        {
        }

        /// <summary>Headless: nothing is shown.</summary>
        public void Show()
        {
        }
    }

    public class AlertDialog : Dialog
    {
        AlertDialog(Context context)
            : base(context)
        {
        }

        public class Builder : Java.Lang.Object
        {
            readonly Context context;

            public Builder(Context context)
            {
                this.context = context;
            }

            public Builder SetTitle(string title) => this;

            public Builder SetMessage(string message) => this;

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => this;

            public AlertDialog Create() => new AlertDialog(context);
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
