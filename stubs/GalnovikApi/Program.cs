// Stand-in for the app's REST backend (which can't be had): starts the replacement server.
// dotnet run --project stubs/GalnovikApi -- --urls http://127.0.0.1:5080   (data kept in GALNOVIK_API_DATA when set)
using System;
using GalnovikApi;

var i = Array.IndexOf(args, "--urls");
var app = GalnovikServer.Start(i >= 0 && i + 1 < args.Length ? args[i + 1] : "http://127.0.0.1:5080", Environment.GetEnvironmentVariable("GALNOVIK_API_DATA"));
Console.WriteLine($"Listening on {string.Join(", ", app.Urls)}{GalnovikServer.Base}");
app.WaitForShutdown();
