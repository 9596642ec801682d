// Stand-in for Xamarin.Essentials (replaces the served package, whose platform calls throw): the members velreza calls.
// The phone's browser is the console: each opened address is written as one line.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Browser
    {
        public static Task<bool> OpenAsync(string uri, BrowserLaunchOptions options) => Open(uri);

        public static Task<bool> OpenAsync(string uri, BrowserLaunchMode launchMode) => Open(uri);

        private static Task<bool> Open(string uri)
        {
            Console.Out.WriteLine("Browser: " + uri);
            return Task.FromResult(true);
        }
    }

    public class BrowserLaunchOptions
    {
        public BrowserLaunchMode LaunchMode { get; set; }

        public BrowserTitleMode TitleMode { get; set; }

        public System.Drawing.Color PreferredToolbarColor { get; set; }

        public System.Drawing.Color PreferredControlColor { get; set; }
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred,
        External
    }

    public enum BrowserTitleMode
    {
        Show = 1
    }
}
