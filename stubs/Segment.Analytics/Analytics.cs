// Stand-in for Segment's Analytics.NET/Analytics.Xamarin (not served here): the members velreza calls.
// Plain: the client accepts the calls and sends and records nothing.
using System.Collections.Generic;
using Segment.Model;

namespace Segment
{
    /// <summary>The static entry point; Client is set by Initialize.</summary>
    public static class Analytics
    {
        public static Client Client { get; private set; }

        public static void Initialize(string writeKey, Config config)
        {
            Client = new Client();
        }
    }

    public class Config
    {
        public Config SetAsync(bool async)
        {
            return this;
        }
    }

    public class Client
    {
        public void Track(string userId, string eventName, IDictionary<string, object> properties, Options options)
        {
        }

        public void Screen(string userId, string name, string category, IDictionary<string, object> properties, Options options)
        {
        }

        public void Identify(string userId, IDictionary<string, object> traits)
        {
        }
    }
}
