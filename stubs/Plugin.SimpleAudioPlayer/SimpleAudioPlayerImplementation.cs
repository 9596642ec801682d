// Stand-in for Plugin.SimpleAudioPlayer (Xam.Plugin.SimpleAudioPlayer, not served here): the members velreza calls.
// A headless phone: no sound is output. The length comes from the WAV header or the OGG Vorbis
// stream, and the position runs with the clock while playing.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using NVorbis;
using Xamarin.Forms;

namespace Plugin.SimpleAudioPlayer
{
    internal class SimpleAudioPlayerImplementation : ISimpleAudioPlayer
    {
        private readonly object gate = new object();
        private readonly Stopwatch clock = new Stopwatch();
        private readonly Timer endTimer;
        private Stream source;
        private double duration;
        // The position when the clock was last started or reset.
        private double startPosition;

        public SimpleAudioPlayerImplementation()
        {
            endTimer = new Timer(OnEndTimer, null, Timeout.Infinite, Timeout.Infinite);
        }

        public event EventHandler PlaybackEnded;

        public double Duration
        {
            get { lock (gate) return duration; }
        }

        public double CurrentPosition
        {
            get { lock (gate) return Position; }
        }

        public double Volume { get; set; } = 1;

        public bool IsPlaying
        {
            get { lock (gate) return clock.IsRunning; }
        }

        public Stream Source
        {
            get => source;
            set
            {
                source = value;
                Load(value);
            }
        }

        private double Position => Math.Min(duration, startPosition + clock.Elapsed.TotalSeconds);

        /// <summary>
        /// Reads the whole stream from its current position. Returns false when it is neither WAV
        /// nor OGG Vorbis.
        /// </summary>
        public bool Load(Stream audioStream)
        {
            lock (gate)
            {
                Halt(0);
                duration = 0;
            }

            var data = new MemoryStream();
            audioStream.CopyTo(data);
            data.Position = 0;
            var length = ReadDuration(data);

            lock (gate)
            {
                duration = length;
            }
            return length > 0;
        }

        public void Play()
        {
            lock (gate)
            {
                if (clock.IsRunning || duration <= 0) return;
                // A player at its end starts again from the beginning.
                if (Position >= duration) startPosition = 0;
                clock.Restart();
                ScheduleEnd();
            }
        }

        public void Pause()
        {
            lock (gate)
            {
                Halt(Position);
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                Halt(0);
            }
        }

        public void Seek(double position)
        {
            lock (gate)
            {
                startPosition = Math.Max(0, Math.Min(duration, position));
                if (clock.IsRunning)
                {
                    clock.Restart();
                    ScheduleEnd();
                }
                else
                {
                    clock.Reset();
                }
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                Halt(0);
                duration = 0;
                source = null;
            }
        }

        // Stops the clock at the given position; called under the lock.
        private void Halt(double position)
        {
            clock.Reset();
            startPosition = position;
            endTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        // Called under the lock while playing.
        private void ScheduleEnd()
        {
            var remaining = (long)Math.Ceiling((duration - Position) * 1000);
            endTimer.Change(Math.Max(1, remaining), Timeout.Infinite);
        }

        private void OnEndTimer(object state)
        {
            lock (gate)
            {
                if (!clock.IsRunning) return;
                if (Position < duration)
                {
                    ScheduleEnd();
                    return;
                }
                Halt(duration);
            }
            Device.BeginInvokeOnMainThread(() => PlaybackEnded?.Invoke(this, EventArgs.Empty));
        }

        private static double ReadDuration(MemoryStream data)
        {
            var reader = new BinaryReader(data, Encoding.ASCII);
            if (data.Length < 12) return 0;
            var magic = new string(reader.ReadChars(4));
            if (magic == "OggS")
            {
                data.Position = 0;
                using (var vorbis = new VorbisReader(data, false))
                {
                    return vorbis.TotalTime.TotalSeconds;
                }
            }
            if (magic != "RIFF") return 0;

            // RIFF size, "WAVE", then chunks: id, size, body padded to an even length.
            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE") return 0;
            long byteRate = 0;
            while (data.Length - data.Position >= 8)
            {
                var id = new string(reader.ReadChars(4));
                long size = reader.ReadUInt32();
                var body = data.Position;
                if (id == "fmt ")
                {
                    data.Position = body + 8;
                    byteRate = reader.ReadUInt32();
                }
                else if (id == "data")
                {
                    size = Math.Min(size, data.Length - body);
                    return byteRate > 0 ? (double)size / byteRate : 0;
                }
                data.Position = body + size + (size & 1);
            }
            return 0;
        }
    }
}
