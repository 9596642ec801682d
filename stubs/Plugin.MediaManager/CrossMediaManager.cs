// Stand-in for Plugin.MediaManager (not served here): the members velreza calls.
// The shared media manager opens the source a VideoView is given (http(s) through HttpClient,
// otherwise a file), takes the media's length from the MP4 'mvhd' box, and while playing advances
// Position with the clock, raising MediaItemFinished on the main thread when Position reaches
// Duration. No picture or sound is produced.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace MediaManager
{
    public static class CrossMediaManager
    {
        internal static readonly MediaManagerImplementation Instance = new MediaManagerImplementation();

        public static IMediaManager Current => Instance;
    }

    public interface IMediaManager
    {
        event EventHandler MediaItemFinished;

        INotificationManager Notification { get; }

        TimeSpan Position { get; }

        TimeSpan Duration { get; }

        Task Play();

        Task Pause();

        Task Stop();

        Task SeekTo(TimeSpan position);

        bool IsBuffering();

        bool IsPrepared();
    }

    public interface INotificationManager
    {
        bool Enabled { get; set; }
    }

    class NotificationManager : INotificationManager
    {
        /// <summary>
        /// Enabled is only stored in this stub and shows or hides nothing, whereas in
        /// Plugin.MediaManager it turns the media playback notification on or off.
        /// </summary>
        public bool Enabled { get; set; } = true;
    }

    class MediaManagerImplementation : IMediaManager
    {
        enum State
        {
            Empty,
            Loading,
            Failed,
            Stopped,
            Playing,
            Paused,
        }

        static readonly HttpClient http = new HttpClient();

        readonly object gate = new object();
        readonly Stopwatch clock = new Stopwatch();
        State state;
        string source;
        TimeSpan basePosition;
        bool playRequested;
        int generation;

        public event EventHandler MediaItemFinished;

        public INotificationManager Notification { get; } = new NotificationManager();

        public TimeSpan Duration { get; private set; }

        public TimeSpan Position
        {
            get
            {
                lock (gate)
                    return Now();
            }
        }

        public bool IsBuffering()
        {
            lock (gate)
                return state == State.Loading;
        }

        public bool IsPrepared()
        {
            lock (gate)
                return state == State.Stopped || state == State.Playing || state == State.Paused;
        }

        internal void Load(string path, bool autoPlay)
        {
            lock (gate)
            {
                source = path;
                generation++;
                clock.Reset();
                basePosition = TimeSpan.Zero;
                Duration = TimeSpan.Zero;
                playRequested = autoPlay;
                state = path == null ? State.Empty : State.Loading;
            }
            if (path != null)
                Open(path);
        }

        public Task Play()
        {
            lock (gate)
            {
                if (state == State.Loading)
                    playRequested = true;
                if (state != State.Stopped && state != State.Paused && state != State.Playing)
                    return Task.CompletedTask;
                state = State.Playing;
                clock.Start();
            }
            ScheduleEnd();
            return Task.CompletedTask;
        }

        public Task Pause()
        {
            lock (gate)
            {
                playRequested = false;
                if (state != State.Playing) return Task.CompletedTask;
                basePosition = Now();
                clock.Reset();
                generation++;
                state = State.Paused;
            }
            return Task.CompletedTask;
        }

        public Task Stop()
        {
            lock (gate)
            {
                playRequested = false;
                if (state != State.Playing && state != State.Paused) return Task.CompletedTask;
                basePosition = TimeSpan.Zero;
                clock.Reset();
                generation++;
                state = State.Stopped;
            }
            return Task.CompletedTask;
        }

        public Task SeekTo(TimeSpan position)
        {
            lock (gate)
            {
                basePosition = position < TimeSpan.Zero ? TimeSpan.Zero : position > Duration ? Duration : position;
                if (clock.IsRunning)
                    clock.Restart();
            }
            ScheduleEnd();
            return Task.CompletedTask;
        }

        TimeSpan Now()
        {
            var position = basePosition + clock.Elapsed;
            return position > Duration ? Duration : position;
        }

        async void Open(string opened)
        {
            TimeSpan? length = null;
            try
            {
                length = ReadLength(await LoadBytes(opened));
            }
            catch (Exception)
            {
                // A source that can't be fetched or read leaves the manager failed, never prepared.
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                bool play;
                lock (gate)
                {
                    if (source != opened || state != State.Loading) return;
                    Duration = length ?? TimeSpan.Zero;
                    state = length.HasValue ? State.Stopped : State.Failed;
                    play = length.HasValue && playRequested;
                    playRequested = false;
                }
                if (play)
                    Play();
            });
        }

        void ScheduleEnd()
        {
            int run;
            TimeSpan remaining;
            lock (gate)
            {
                if (state != State.Playing) return;
                run = ++generation;
                remaining = Duration - Now();
            }
            Device.StartTimer(remaining > TimeSpan.FromMilliseconds(1) ? remaining : TimeSpan.FromMilliseconds(1), () =>
            {
                lock (gate)
                {
                    if (run != generation) return false;
                    if (Now() < Duration)
                    {
                        Device.BeginInvokeOnMainThread(ScheduleEnd);
                        return false;
                    }
                    basePosition = Duration;
                    clock.Reset();
                    generation++;
                    state = State.Stopped;
                }
                MediaItemFinished?.Invoke(this, EventArgs.Empty);
                return false;
            });
        }

        static async Task<byte[]> LoadBytes(string path)
        {
            if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                return await http.GetByteArrayAsync(uri);
            return File.ReadAllBytes(uri != null && uri.IsFile ? uri.LocalPath : path);
        }

        // Walks the MP4 boxes down to moov/mvhd and returns duration / timescale.
        static TimeSpan ReadLength(byte[] data, int start = 0, int end = -1)
        {
            if (end < 0) end = data.Length;
            for (var at = start; at + 8 <= end;)
            {
                long size = ReadUInt32(data, at);
                var header = 8;
                if (size == 1)
                {
                    size = (long)ReadUInt64(data, at + 8);
                    header = 16;
                }
                else if (size == 0)
                    size = end - at;
                var type = Encoding.ASCII.GetString(data, at + 4, 4);
                if (type == "moov")
                    return ReadLength(data, at + header, (int)Math.Min(end, at + size));
                if (type == "mvhd")
                {
                    var body = at + header;
                    var version1 = data[body] == 1;
                    var timescale = ReadUInt32(data, body + (version1 ? 20 : 12));
                    var duration = version1 ? ReadUInt64(data, body + 24) : ReadUInt32(data, body + 16);
                    return TimeSpan.FromSeconds((double)duration / timescale);
                }
                at += (int)size;
            }
            // The length is taken only from an MP4 mvhd box, so any other kind of media ends in
            // the Failed state and never becomes prepared in this stub, whereas
            // Plugin.MediaManager hands the source to the platform player.
            throw new InvalidDataException("No mvhd box in the media.");
        }

        static uint ReadUInt32(byte[] data, int at) => (uint)(data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3]);

        static ulong ReadUInt64(byte[] data, int at) => (ulong)ReadUInt32(data, at) << 32 | ReadUInt32(data, at + 4);
    }
}
