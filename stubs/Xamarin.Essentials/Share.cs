// Stand-in for Xamarin.Essentials (replaces the served package, whose platform calls throw): the members velreza calls.
// The phone's share sheet is the console: each share is written as one line.
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Share
    {
        public static Task RequestAsync(ShareTextRequest request)
        {
            Console.Out.WriteLine("Share: " + string.Join(" ", new[] { request.Text, request.Uri }.Where(s => !string.IsNullOrEmpty(s))));
            return Task.CompletedTask;
        }

        public static Task RequestAsync(ShareFileRequest request)
        {
            Console.Out.WriteLine("Share: " + request.File.FullPath);
            return Task.CompletedTask;
        }
    }

    public class ShareTextRequest
    {
        public string Text { get; set; }

        public string Title { get; set; }

        public string Uri { get; set; }
    }

    public class ShareFileRequest
    {
        public ShareFile File { get; set; }

        public string Title { get; set; }

        public System.Drawing.Rectangle PresentationSourceBounds { get; set; }
    }

    public class ShareFile
    {
        public ShareFile(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
    }
}
