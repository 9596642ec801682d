// Stand-in for Prism.Forms (not served here): the parameters handed along a navigation.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Prism.Navigation
{
    public interface INavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        object this[string key] { get; }

        void Add(string key, object value);

        bool ContainsKey(string key);
    }

    /// <summary>An ordered list of entries; the indexer gives the first entry with the key, or null.</summary>
    public class NavigationParameters : INavigationParameters
    {
        readonly List<KeyValuePair<string, object>> entries = new List<KeyValuePair<string, object>>();

        public NavigationParameters()
        {
        }

        internal NavigationParameters(IEnumerable<KeyValuePair<string, object>> parameters)
        {
            if (parameters != null)
            {
                entries.AddRange(parameters);
            }
        }

        public object this[string key] => entries.FirstOrDefault(e => e.Key == key).Value;

        public void Add(string key, object value)
        {
            entries.Add(new KeyValuePair<string, object>(key, value));
        }

        public bool ContainsKey(string key) => entries.Any(e => e.Key == key);

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
