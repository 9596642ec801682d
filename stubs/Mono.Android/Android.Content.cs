// Stand-in for Mono.Android's Android.Content: Context (system services, content resolver, starting
// activities: headless, nothing opens), Intent, and Android.Content.PM's permission and config values.
using System;
using Android.Database;
using Android.Media;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string AudioService = "audio";

        static readonly ContentResolver contentResolver = new ContentResolver();

        public ContentResolver ContentResolver => contentResolver;

        /// <summary>The audio service is the phone's one AudioManager; other services are not there (null).</summary>
        public Java.Lang.Object GetSystemService(string name) => name == AudioService ? AudioManager.Instance : null;

        /// <summary>Headless: the activity (e.g. the Settings screen) is not opened.</summary>
        public void StartActivity(Intent intent)
        {
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent(string action)
        {
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Data = uri;
        }

        /// <summary>The address the intent acts on: the link an activity opened from a link was given.</summary>
        public Android.Net.Uri Data { get; }

        public Intent AddFlags(ActivityFlags flags) => this;
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    public class ContentResolver : Java.Lang.Object
    {
        /// <summary>Headless: no setting changes behind the app's back, so the observer is not kept.</summary>
        public void RegisterContentObserver(Android.Net.Uri uri, bool notifyForDescendants, ContentObserver observer)
        {
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800
    }
}
