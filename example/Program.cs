// The host: does Android's part and no more. Starts the replacement backend in-process unless it is
// reachable at GALNOVIK_API_URL, then on a UI thread with a main Looper creates MainActivity, runs its
// create/start/resume and the main loop, printing the page that is showing whenever it changes.
// Dialogs are printed by the platform (Xamarin.Forms.Platform.Android.Dialogs). Runs until Ctrl+C.
// A link on the command line opens the app from that link: it is the data of the intent the activity starts with.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using GalnovikApi;
using velreza.Droid;
using Xamarin.Forms;

var apiUrl = Environment.GetEnvironmentVariable("GALNOVIK_API_URL");
if (string.IsNullOrEmpty(apiUrl))
{
    apiUrl = "http://127.0.0.1:5080" + GalnovikServer.Base;
    Environment.SetEnvironmentVariable("GALNOVIK_API_URL", apiUrl);
}
var origin = new Uri(apiUrl).GetLeftPart(UriPartial.Authority);
if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GALNOVIK_SUPPORT_URL")))
    Environment.SetEnvironmentVariable("GALNOVIK_SUPPORT_URL", origin + "/support/api/v2");
if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GALNOVIK_AVATAR_URL")))
    Environment.SetEnvironmentVariable("GALNOVIK_AVATAR_URL", origin + "/media/avatar");
if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GALNOVIK_RECAP_URL")))
    Environment.SetEnvironmentVariable("GALNOVIK_RECAP_URL", origin + GalnovikServer.Base + "/profiles/recap/2021");

try
{
    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
    await http.GetAsync(apiUrl);
    Console.WriteLine($"Backend: {apiUrl}");
}
catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
{
    GalnovikServer.Start(origin, Environment.GetEnvironmentVariable("GALNOVIK_API_DATA"));
    Console.WriteLine($"Backend started in-process: {apiUrl}");
}

var ui = new Thread(() =>
{
    Looper.Prepare();
    var activity = new MainActivity();
    if (args.Length > 0)
        activity.Intent = new Android.Content.Intent(Android.Content.Intent.ActionView, Android.Net.Uri.Parse(args[0]));
    activity.PerformCreate(null);
    activity.PerformStart();
    activity.PerformResume();

    string shown = null;
    bool Print()
    {
        var page = PageText.Describe(PageText.Showing(Application.Current));
        if (page != shown)
            Console.WriteLine($"Page {shown = page}");
        return true;
    }
    // The first page as the app opens, then each change.
    Print();
    Device.StartTimer(TimeSpan.FromMilliseconds(500), Print);
    Looper.Loop();
}) { Name = "main" };
Console.CancelKeyPress += (sender, e) =>
{
    e.Cancel = true;
    Looper.MainLooper?.Quit();
};
// A stop from outside (SIGTERM) ends the main loop the same way.
using var terminate = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, signal =>
{
    signal.Cancel = true;
    Looper.MainLooper?.Quit();
});
ui.Start();
ui.Join();
