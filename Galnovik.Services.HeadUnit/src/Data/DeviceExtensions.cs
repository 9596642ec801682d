using System;
using System.Collections.ObjectModel;

namespace Galnovik.Services.HeadUnit.Data {
    public static class DeviceExtensions {
        /// <summary>
        /// Every entry is cast to GalnovikGOBLE, so an entry of any other IGalnovikGO type throws
        /// InvalidCastException. An empty list returns false.
        /// </summary>
        internal static bool ContainsID(this ObservableCollection<IGalnovikGO> list, Guid ID) {
            foreach (var device in list) {
                if (((GalnovikGOBLE) device).guid == ID) {
                    return true;
                }
            }
            return false;
        }
    }
}
