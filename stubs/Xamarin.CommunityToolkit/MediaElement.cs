// Stand-in for Xamarin.CommunityToolkit (not served here): the members velreza calls.
// MediaElement opens its Source (http(s) through HttpClient, otherwise a file), takes the media's
// length from the MP4 'mvhd' box, and while playing advances Position with the clock, raising
// MediaEnded on the main thread when Position reaches Duration. No picture or sound is produced.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    public enum MediaElementState
    {
        Closed,
        Opening,
        Buffering,
        Playing,
        Paused,
        Stopped,
    }

    /// <summary>
    /// In this stub a source can only be built by implicit conversion from a string; the toolkit's
    /// MediaSource also has FromFile and FromUri factories.
    /// </summary>
    public class MediaSource
    {
        internal string Path { get; private set; }

        public static implicit operator MediaSource(string source) => source == null ? null : new MediaSource { Path = source };
    }

    public class MediaElement : View
    {
        static readonly HttpClient http = new HttpClient();

        readonly object gate = new object();
        readonly Stopwatch clock = new Stopwatch();
        MediaSource source;
        TimeSpan basePosition;
        bool playRequested;
        int generation;

        /// <summary>
        /// MediaEnded is the only event in this stub, so a failed open goes unreported; the
        /// toolkit's element also raises MediaOpened and MediaFailed.
        /// </summary>
        public event EventHandler MediaEnded;

        /// <summary>
        /// Aspect, AutoPlay and ShowsPlaybackControls are plain properties in this stub, so they
        /// can't be bound or styled from XAML as the toolkit's bindable properties can; Aspect and
        /// ShowsPlaybackControls change nothing here.
        /// </summary>
        public Aspect Aspect { get; set; } = Aspect.AspectFit;

        public bool AutoPlay { get; set; } = true;

        public bool ShowsPlaybackControls { get; set; }

        public MediaElementState CurrentState { get; private set; } = MediaElementState.Closed;

        public TimeSpan? Duration { get; private set; }

        /// <summary>
        /// Source, Position, Duration and CurrentState are plain properties in this stub rather
        /// than the toolkit's bindable properties, so bindings to them get no change notifications.
        /// </summary>
        public MediaSource Source
        {
            get => source;
            set
            {
                lock (gate)
                {
                    source = value;
                    generation++;
                    clock.Reset();
                    basePosition = TimeSpan.Zero;
                    Duration = null;
                    playRequested = false;
                    CurrentState = value == null ? MediaElementState.Closed : MediaElementState.Opening;
                }
                if (value != null)
                    Open(value);
            }
        }

        public TimeSpan Position
        {
            get
            {
                lock (gate)
                    return Now();
            }
            set
            {
                lock (gate)
                {
                    basePosition = value < TimeSpan.Zero ? TimeSpan.Zero : Duration.HasValue && value > Duration.Value ? Duration.Value : value;
                    if (clock.IsRunning)
                        clock.Restart();
                }
                ScheduleEnd();
            }
        }

        public void Play()
        {
            lock (gate)
            {
                if (CurrentState == MediaElementState.Opening)
                {
                    playRequested = true;
                    return;
                }
                if (CurrentState == MediaElementState.Closed) return;
                CurrentState = MediaElementState.Playing;
                clock.Start();
            }
            ScheduleEnd();
        }

        public void Pause()
        {
            lock (gate)
            {
                playRequested = false;
                if (CurrentState != MediaElementState.Playing) return;
                basePosition = Now();
                clock.Reset();
                generation++;
                CurrentState = MediaElementState.Paused;
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                playRequested = false;
                if (CurrentState == MediaElementState.Opening || CurrentState == MediaElementState.Closed) return;
                basePosition = TimeSpan.Zero;
                clock.Reset();
                generation++;
                CurrentState = MediaElementState.Stopped;
            }
        }

        TimeSpan Now()
        {
            var position = basePosition + clock.Elapsed;
            return Duration.HasValue && position > Duration.Value ? Duration.Value : position;
        }

        async void Open(MediaSource opened)
        {
            TimeSpan? length = null;
            try
            {
                length = ReadLength(await Load(opened.Path));
            }
            catch (Exception)
            {
                // A source that can't be fetched or read leaves the element Closed, with no Duration.
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                bool play;
                lock (gate)
                {
                    if (source != opened) return;
                    Duration = length;
                    CurrentState = length.HasValue ? MediaElementState.Stopped : MediaElementState.Closed;
                    play = length.HasValue && (AutoPlay || playRequested);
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
                if (CurrentState != MediaElementState.Playing || !Duration.HasValue) return;
                run = ++generation;
                remaining = Duration.Value - Now();
            }
            Device.StartTimer(remaining > TimeSpan.FromMilliseconds(1) ? remaining : TimeSpan.FromMilliseconds(1), () =>
            {
                lock (gate)
                {
                    if (run != generation) return false;
                    if (Now() < Duration.Value)
                    {
                        Device.BeginInvokeOnMainThread(ScheduleEnd);
                        return false;
                    }
                    basePosition = Duration.Value;
                    clock.Reset();
                    generation++;
                    CurrentState = MediaElementState.Stopped;
                }
                MediaEnded?.Invoke(this, EventArgs.Empty);
                return false;
            });
        }

        static async Task<byte[]> Load(string path)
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
            throw new InvalidDataException("No mvhd box in the media.");
        }

        static uint ReadUInt32(byte[] data, int at) => (uint)(data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3]);

        static ulong ReadUInt64(byte[] data, int at) => (ulong)ReadUInt32(data, at) << 32 | ReadUInt32(data, at + 4);
    }
}
