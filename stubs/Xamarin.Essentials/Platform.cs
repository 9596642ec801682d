// Stand-in for Xamarin.Essentials (replaces the served package, whose platform calls throw): the members velreza calls.
// Platform keeps the activity the Android head hands it.
using Android.App;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static Activity CurrentActivity { get; private set; }

        public static void Init(Activity activity, Bundle bundle)
        {
            CurrentActivity = activity;
        }
    }
}
