// Stand-in for Xamarin.Essentials (replaces the served package, whose platform calls throw): the members velreza calls.
// The installed version is the app package's, as Android gives it: versionName and versionCode (the build number) of
// the AndroidManifest.xml that the Android head's assembly (the activity's) carries.
using System.Xml.Linq;

namespace Xamarin.Essentials
{
    public static class VersionTracking
    {
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";

        static XElement Manifest => XElement.Load(Platform.CurrentActivity.GetType().Assembly.GetManifestResourceStream("AndroidManifest.xml"));

        public static string CurrentVersion => (string)Manifest.Attribute(android + "versionName");

        public static string CurrentBuild => (string)Manifest.Attribute(android + "versionCode");
    }
}
