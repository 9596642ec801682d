/*
 * Two Android services registered through intent filters: one reads the refreshed Firebase
 * instance-id token when it changes and passes it to a registration method, the other hands
 * received push messages to the base messaging service.
 */
using System;

using Android.App;
using Firebase.Iid;
using Firebase.Messaging;

namespace FCMClient
{

    [Service]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    [Obsolete]
    public class MyFirebaseIIDService : FirebaseInstanceIdService
    {
        [Obsolete]
        public override void OnTokenRefresh()
        {
            var refreshedToken = FirebaseInstanceId.Instance.Token;

            SendRegistrationToServer(refreshedToken);
        }

        void SendRegistrationToServer(string token)
        {
        }
    }
}

namespace FCMClient
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        public override void OnMessageReceived(RemoteMessage p0)
        {
            base.OnMessageReceived(p0);
        }
    }
}
