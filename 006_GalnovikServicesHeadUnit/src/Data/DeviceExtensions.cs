using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Galnovik.Services.HeadUnit.Data {
    public static class DeviceExtensions {
        /// <summary>
        /// Every entry is cast to GalnovikGOBLE, so an entry of any other IGalnovikGO type throws
        /// InvalidCastException. An empty list returns false. A copy is read, as the connect flow
        /// removes entries from another thread while the scan looks them up.
        /// </summary>
        internal static bool ContainsID(this ObservableCollection<IGalnovikGO> list, Guid ID) {
            foreach (var device in list.ToArray()) {
                if (((GalnovikGOBLE) device).guid == ID) {
                    return true;
                }
            }
            return false;
        }
    }
}
