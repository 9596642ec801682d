// Stand-in for AndroidX.Core (ContextCompat, ActivityCompat): permissions answer granted, as the phone
// does after the user agrees.
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace AndroidX.Core.Content
{
    public class ContextCompat : Java.Lang.Object
    {
        public static Permission CheckSelfPermission(Context context, string permission) => Permission.Granted;
    }
}

namespace AndroidX.Core.App
{
    public class ActivityCompat : AndroidX.Core.Content.ContextCompat
    {
        /// <summary>False: the permission is granted, so there is nothing to explain.</summary>
        public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission) => false;

        /// <summary>Already granted: no prompt is shown.</summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
        }
    }
}
