// Stand-in for Xamarin.Forms.Platform.Android's FormsAppCompatActivity: keeps the loaded Application as
// Application.Current and sends it the start, sleep and resume of the activity. Headless: no page is drawn.
using Android.App;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        Application application;
        bool started;
        bool paused;

        protected void LoadApplication(Application application)
        {
            this.application = application ?? throw new System.ArgumentNullException(nameof(application));
            Application.SetCurrentApplication(application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (!started && application != null)
            {
                started = true;
                application.SendStart();
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            paused = true;
            application?.SendSleep();
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (paused)
            {
                paused = false;
                application?.SendResume();
            }
        }
    }
}
