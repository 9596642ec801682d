// Stand-in for Xamarin.Forms.Platform.Android's Forms.Init: installs a headless Xamarin.Forms platform
// whose main thread is the main Looper (Android.OS.Looper.MainLooper).
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, AndroidSystemResourcesProvider>();
            // Registers the [assembly: ExportRenderer] and [assembly: Dependency] attributes of the loaded assemblies.
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(System.Type handler, System.Type target)
            : base(handler, target)
        {
        }
    }
}
