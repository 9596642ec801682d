/*
 * Declares the platform contracts shared code calls: Bluetooth and location permission checks and
 * prompts, a user switch keyed by uuid, awaited permission setup and Wi-Fi linking, and system
 * volume with change observers and a button event.
 */
using System.Threading.Tasks;
using System;

namespace Galnovik.Services
{
    public enum PermissionsRequestCode
    {
        Location = 1,    
        /// <summary>
        /// Takes the implicit value 2, following Location = 1.
        /// </summary>
        Bluetooth,
    }

    public interface IBluetoothServiceChecker
    {
        bool IsBluetoothPermitted();
        bool IsLocationPermitted();

        bool AskPermissionLocation();
        bool AskPermissionBluetooth();
    }

    public interface IBrazeService
    {
        void ChangeUser(string uuid);
    }

    public interface IPermissionService
    {
        Task EnsureBluetoothPermissions();
        Task EnsureStoragePermissions();
        void LinkToWifi();
    }

    public interface IVolumeService
    {
        float SystemVolume { get; set; }
        void AddObserver(Action aAction);
        event System.EventHandler ButtonClicked;
    }
}
