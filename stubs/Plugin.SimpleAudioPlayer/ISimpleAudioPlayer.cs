// Stand-in for Plugin.SimpleAudioPlayer (Xam.Plugin.SimpleAudioPlayer, not served here): the members velreza calls.
using System;
using System.IO;

namespace Plugin.SimpleAudioPlayer
{
    /// <summary>One audio player; times are in seconds.</summary>
    public interface ISimpleAudioPlayer : IDisposable
    {
        /// <summary>Raised on the main thread when playback reaches the end.</summary>
        event EventHandler PlaybackEnded;

        double Duration { get; }

        double CurrentPosition { get; }

        double Volume { get; set; }

        bool IsPlaying { get; }

        /// <summary>Setting it loads the stream, as Load does.</summary>
        Stream Source { get; set; }

        bool Load(Stream audioStream);

        void Play();

        void Pause();

        void Stop();

        void Seek(double position);
    }
}
