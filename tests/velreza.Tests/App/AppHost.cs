using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using GalnovikApi;
using Microsoft.AspNetCore.Builder;
using velreza.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace velreza.Tests.App
{
    /// <summary>
    /// The program's start chain, as the example runs it: the replacement backend in-process (free
    /// 127.0.0.1 port, test hooks on) reached through GALNOVIK_API_URL, the phone's app data in a
    /// temporary folder (VELREZA_APP_DATA), and a main thread running the main Looper. Launch() opens
    /// the app there: MainActivity's create, start and resume. One per test run; the app's state is
    /// static, so every app test is in the sequential "App" collection.
    /// </summary>
    public sealed class AppHost : IDisposable
    {
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

        public readonly WebApplication Server;
        readonly Thread mainThread;
        Looper looper;
        Handler main;
        MainActivity activity;

        public AppHost()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VELREZA_APP_DATA")))
                Environment.SetEnvironmentVariable("VELREZA_APP_DATA", Directory.CreateTempSubdirectory("velreza-app").FullName);
            Server = GalnovikServer.Start("http://127.0.0.1:0", testHooks: true);
            var origin = Server.Urls.First();
            Environment.SetEnvironmentVariable("GALNOVIK_API_URL", origin + GalnovikServer.Base);
            Environment.SetEnvironmentVariable("GALNOVIK_SUPPORT_URL", origin + "/support/api/v2");
            Environment.SetEnvironmentVariable("GALNOVIK_AVATAR_URL", origin + "/media/avatar");
            Environment.SetEnvironmentVariable("GALNOVIK_RECAP_URL", origin + GalnovikServer.Base + "/profiles/recap/2021");

            using var ready = new ManualResetEventSlim();
            mainThread = new Thread(() =>
            {
                Looper.Prepare();
                looper = Looper.MyLooper();
                main = new Handler(looper);
                ready.Set();
                Looper.Loop();
            }) { Name = "main", IsBackground = true };
            mainThread.Start();
            ready.Wait();
        }

        /// <summary>Opens the app as the phone does: a new MainActivity is created, started and resumed (the one before, if any, is paused and stopped);
        /// opened from <paramref name="link"/>, the link is the data of the intent it starts with.</summary>
        public Task Launch(string link = null) => OnMain(() =>
        {
            activity?.PerformPause();
            activity?.PerformStop();
            activity = new MainActivity();
            if (link != null)
                activity.Intent = new Android.Content.Intent(Android.Content.Intent.ActionView, Android.Net.Uri.Parse(link));
            activity.PerformCreate(null);
            activity.PerformStart();
            activity.PerformResume();
        });

        /// <summary>Runs <paramref name="action"/> on the main thread and waits for it.</summary>
        public Task OnMain(Action action) => OnMain(() => { action(); return true; });

        public Task<T> OnMain<T>(Func<T> func) => OnMain(() => Task.FromResult(func()));

        public Task OnMain(Func<Task> func) => OnMain(async () => { await func(); return true; });

        /// <summary>Runs <paramref name="func"/> on the main thread (its awaits resume there) and waits for its result.</summary>
        public Task<T> OnMain<T>(Func<Task<T>> func)
        {
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!main.Post(async () =>
            {
                try
                {
                    result.SetResult(await func());
                }
                catch (Exception ex)
                {
                    result.SetException(ex);
                }
            }))
                result.SetException(new InvalidOperationException("The main loop has ended."));
            return result.Task;
        }

        /// <summary>The page that is showing (the last modal page, else the main page).</summary>
        public Task<Page> CurrentPage() => OnMain(() => PageText.Showing(Application.Current));

        /// <summary>The showing page's view model.</summary>
        public async Task<T> ViewModel<T>() where T : class => (await CurrentPage())?.BindingContext as T;

        /// <summary>What a user reads on the page: its labels, buttons and entries (placeholders while empty).</summary>
        public Task<List<string>> Texts(Page page) => OnMain(() => PageText.Texts(page));

        /// <summary>Waits (bounded) until a <typeparamref name="TPage"/> is showing and <paramref name="condition"/> holds for it (checked on the main thread).</summary>
        public async Task<TPage> WaitForPage<TPage>(Func<TPage, bool> condition = null, TimeSpan? timeout = null) where TPage : Page
        {
            TPage found = null;
            await WaitUntil(() => PageText.Showing(Application.Current) is TPage page && (condition == null || condition(page)) && (found = page) != null,
                () => $"a {typeof(TPage).Name} page", timeout);
            return found;
        }

        /// <summary>Waits (bounded) until a dialog is open, and gives the one on top.</summary>
        public async Task<PendingDialog> WaitForDialog(TimeSpan? timeout = null)
        {
            await WaitUntil(() => Dialogs.Pending.Count > 0, () => "a dialog", timeout);
            return Dialogs.Pending.Last();
        }

        /// <summary>Taps <paramref name="button"/> on the dialog on top (a prompt takes <paramref name="text"/>).</summary>
        public Task Answer(string button, string text = null) => OnMain(() => Dialogs.Answer(button, text));

        /// <summary>Checks <paramref name="condition"/> on the main thread until it holds; after the timeout, fails with what is showing.</summary>
        public async Task WaitUntil(Func<bool> condition, Func<string> waitingFor = null, TimeSpan? timeout = null)
        {
            var clock = Stopwatch.StartNew();
            while (!await OnMain(condition))
            {
                if (clock.Elapsed > (timeout ?? DefaultTimeout))
                {
                    var showing = await OnMain(() => PageText.Describe(PageText.Showing(Application.Current)));
                    throw new TimeoutException($"Waited {clock.Elapsed.TotalSeconds:0} s for {waitingFor?.Invoke() ?? "the condition"}; showing {showing}; dialogs: {string.Join("; ", Dialogs.Pending)}");
                }
                await Task.Delay(100);
            }
        }

        public void Dispose()
        {
            looper.Quit();
            Server.StopAsync().Wait();
        }
    }

    [CollectionDefinition("App", DisableParallelization = true)]
    public class AppCollection : ICollectionFixture<AppHost> { }
}
