// Stand-in for Xamarin.Essentials (replaces the served package, whose platform calls throw): the members velreza calls.
// The installed version is the entry assembly's (major.minor.build, the fourth part as the build
// number), or 1.0.0 (build 0) when there is none.
using System.Reflection;

namespace Xamarin.Essentials
{
    public static class VersionTracking
    {
        public static string CurrentVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";

        public static string CurrentBuild => Assembly.GetEntryAssembly()?.GetName().Version?.Revision.ToString() ?? "0";
    }
}
