/*
 * Lets shared code drive one platform's video player: playback commands, seeking, a write-only
 * source, read-only state, the view to place on screen and adding or removing handlers for
 * playback finishing.
 */
using System;
using Xamarin.Forms;

namespace velreza.Controls.VideoPlayer
{
    /// <summary>
    /// The video player of one platform (see PlatformVideoPlayer.Instantiate).
    /// </summary>
    public interface IPlatformVideoPlayer
    {
        void Play();
        void Pause();
        void Stop();
        void SeekTo(TimeSpan position);
        View GetView { get; }
        string Source { set; }
        bool Buffering { get; }
        TimeSpan Position { get; }
        TimeSpan Duration { get; }
        void AddFinishedEvent(EventHandler e);
        void RemoveFinishedEvent(EventHandler e);
    }
}
