// Stand-in for Xamarin.Forms.Platform.Android's FormsAppCompatActivity: keeps the loaded Application as
// Application.Current, sends it the start, sleep and resume of the activity, and answers its pages' dialogs
// (Dialogs). Headless: no page is drawn; a page that is shown is laid out at the screen's size, with its views, as its
// renderers do.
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
            Dialogs.Subscribe();
            // A page that is shown gets its platform (as a renderer gives it): only then are its alerts sent.
            application.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    Show(application.MainPage);
            };
            application.ModalPushing += (sender, e) => Show(e.Modal);
            application.DescendantAdded += (sender, e) =>
            {
                if (e.Element is Page page)
                    Device.BeginInvokeOnMainThread(() => Show(page));
                else if (e.Element is VisualElement view)
                    view.IsPlatformEnabled = true;
            };
            Show(application.MainPage);
        }

        static void Show(Page page)
        {
            if (page == null)
                return;
            page.IsPlatformEnabled = true;
            Render(page);
            page.Layout(new Rectangle(Point.Zero, Device.Info.ScaledScreenSize));
        }

        /// <summary>Each view of a page that is shown gets its platform, as its renderer gives it (so does a view added
        /// later): only then does Xamarin.Forms lay it out, and lay it out again whenever its layout is invalidated.</summary>
        static void Render(Element element)
        {
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                if (child is VisualElement view)
                    view.IsPlatformEnabled = true;
                Render(child);
            }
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
