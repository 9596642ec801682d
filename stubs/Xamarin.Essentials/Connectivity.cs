// Stand-in for Xamarin.Essentials (replaces the served package, whose platform calls throw): the members velreza calls.
// The network state is the setting VELREZA_NETWORK (none, local or internet; default internet),
// read on every access.
using System;

namespace Xamarin.Essentials
{
    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess
        {
            get
            {
                switch (Environment.GetEnvironmentVariable("VELREZA_NETWORK")?.Trim().ToLowerInvariant())
                {
                    case "none":
                        return NetworkAccess.None;
                    case "local":
                        return NetworkAccess.Local;
                    default:
                        return NetworkAccess.Internet;
                }
            }
        }
    }

    public enum NetworkAccess
    {
        None = 1,
        Local = 2,
        Internet = 4
    }
}
