/*
 * Fills Prism's container with the Android implementations of the platform interfaces, most as
 * singletons built on their first resolve.
 */
using Galnovik.Services;
using Prism;
using Prism.Ioc;
using velreza.Infrastructure;

namespace velreza.Droid
{
    /// <summary>
    /// Registers the Android implementations of the platform services, before the app's own
    /// registrations.
    /// </summary>
    public class AndroidInitializer : IPlatformInitializer
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterSingleton<IPlatformLogger, PlatformLogger>();
            // VolumeService and the deep linker are registered as their existing Instance objects.
            // The App that subscribes to LinkReady on the resolved linker therefore hears the link
            // MainActivity reports to AndroidDeepLinker.Instance.
            containerRegistry.RegisterInstance<IVolumeService>(VolumeService.Instance);
            containerRegistry.RegisterSingleton<IPermissionService, PermissionService>();
            containerRegistry.RegisterSingleton<IDeviceVersion, DeviceVersion>();
            containerRegistry.RegisterSingleton<IPlatformImage, PlatformImage>();
            containerRegistry.RegisterInstance<IPlatformDeepLinker>(AndroidDeepLinker.Instance);
            containerRegistry.RegisterSingleton<IBrazeService, BrazeService>();
            containerRegistry.RegisterSingleton<IBluetoothServiceChecker, BluetoothServiceChecker>();
        }
    }
}
