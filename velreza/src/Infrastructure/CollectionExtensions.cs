/*
 * Collection helpers. One fills an ObservableCollection on the main thread; the other compares two
 * lists item by item, in order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using Serilog.Core;
using Xamarin.Essentials;

namespace velreza.Infrastructure
{
    public static class CollectionExtensions
    {
        public async static Task AddRangeMainThread<T>(this ObservableCollection<T> collection, IEnumerable<T> toAdd, bool clearFirst = false, System.Action<T> callEachLoop = null)
        {
            if (collection == null) return;
            // With nothing to add and no clear requested, the method returns before any
            // main-thread hop. With clearFirst set, a null or empty toAdd still clears the
            // collection.
            if (toAdd == null || toAdd.Count() == 0)
            {
                if (!clearFirst) return;
                
            }
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (clearFirst) collection.Clear();
                if (toAdd != null && toAdd.Count() > 0)
                {
                    // An exception from Add or from callEachLoop is logged and ends the loop.
                    // Items added before the failure stay in the collection.
                    try
                    {
                        foreach (var item in toAdd)
                        {
                            collection.Add(item);
                            callEachLoop?.Invoke(item);
                        }
                    }
                    catch (System.Exception e)
                    {
                        Log.Error(e, e.Message);
                    }
                }
            });
        }

        /// <summary>
        /// True when both lists hold the same items in the same order (or both are null).
        /// </summary>
        public static bool SameList<T>(this List<T> list, List<T> other)
        {
            // Two nulls give true and a single null gives false. Otherwise SequenceEqual compares
            // the items with the default equality comparer.
            if (list == null || other == null) return list == other;
            return list.SequenceEqual(other);
        }
    }
}
