// Stand-in for Mono.Android's Android.Database.ContentObserver: the base of the app's settings observer.
using Android.OS;

namespace Android.Database
{
    public abstract class ContentObserver : Java.Lang.Object
    {
        protected ContentObserver(Handler handler)
        {
        }

        public virtual bool DeliverSelfNotifications() => false;

        public virtual void OnChange(bool selfChange)
        {
        }
    }
}
