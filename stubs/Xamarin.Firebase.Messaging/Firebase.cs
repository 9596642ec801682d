// Stand-in for Firebase Cloud Messaging's Xamarin bindings (Firebase.Messaging, Firebase.Iid; not served
// here): plain service bases; no push message or token arrives here.
namespace Firebase.Messaging
{
    public class RemoteMessage
    {
    }

    public class FirebaseMessagingService
    {
        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }
    }
}

namespace Firebase.Iid
{
    [System.Obsolete]
    public class FirebaseInstanceIdService
    {
        [System.Obsolete]
        public virtual void OnTokenRefresh()
        {
        }
    }

    public class FirebaseInstanceId
    {
        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        /// <summary>No token is issued here.</summary>
        public string Token => null;
    }
}
