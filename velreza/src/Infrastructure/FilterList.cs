/*
 * Bindable holder for a named list of filter objects, starting empty.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace velreza.Infrastructure
{
    public class FilterList<T> : BindableObject
    {
        public string Name { get; set; }
        public IList<object> Filters { get; set; } = new List<object>();
    }
}
