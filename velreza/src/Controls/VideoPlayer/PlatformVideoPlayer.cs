/*
 * Wraps two media players behind IPlatformVideoPlayer, and PlatformVideoPlayer.Instantiate picks
 * one for the platform. iOS gets a Xamarin Community Toolkit MediaElement. Every other platform
 * gets a MediaManager VideoView that is driven through the shared CrossMediaManager.Current. The
 * Android wrapper forwards transport calls to that shared manager and passes its finished event on
 * to its own listener list. The iOS wrapper drives its own element and serves Position from a
 * cached sample that it refreshes at most every 200 ms, using those refreshes to spot playback
 * that has stopped advancing.
 */
using System;
using System.Collections.Generic;
using MediaManager.Video;
using MediaManager.Forms;
using Microsoft.AppCenter.Crashes;
using Prism.Ioc;
using Xamarin.Forms;
using ContainerLocator = Prism.Ioc.ContainerLocator;

namespace velreza.Controls.VideoPlayer
{
    class AndroidVideoPlayer : IPlatformVideoPlayer
    {
        MediaManager.Forms.VideoView androidPlayer;
        /// <summary>
        /// OnFinishedAndroid runs these listeners in the order they were added; a handler added
        /// twice runs twice, and Remove drops one copy.
        /// </summary>
        List<EventHandler> finishedEvents = new List<EventHandler>();

        public AndroidVideoPlayer()
        {
            androidPlayer = new VideoView();
            androidPlayer.VideoAspect = VideoAspectMode.AspectFit;
            androidPlayer.InputTransparent = true;
            androidPlayer.VerticalOptions = LayoutOptions.FillAndExpand;
            // Only UWP starts playback by itself once a source is set; elsewhere nothing plays
            // until Play is called.
            androidPlayer.AutoPlay = Device.RuntimePlatform == "UWP";
            // The handler is attached to the process-wide media manager until the player's last
            // listener is removed, so a player that is left no longer reacts to finished events.
            MediaManager.CrossMediaManager.Current.MediaItemFinished += OnFinishedAndroid;
            MediaManager.CrossMediaManager.Current.Notification.Enabled = false;
        }

        public void Play()
        {
            MediaManager.CrossMediaManager.Current.Play();
        }

        public void Pause()
        {
            MediaManager.CrossMediaManager.Current.Pause();
        }

        public void Stop()
        {
            MediaManager.CrossMediaManager.Current.Stop();
        }

        public void SeekTo(System.TimeSpan position)
        {
            MediaManager.CrossMediaManager.Current.SeekTo(position);
        }

        public View GetView => androidPlayer;

        public string Source
        {
            set => androidPlayer.Source = value;
        }

        public bool Buffering
        {
            // Reads as buffering until the manager reports prepared, as well as while it buffers,
            // so a newly set source counts as buffering.
            get => MediaManager.CrossMediaManager.Current.IsBuffering() || !MediaManager.CrossMediaManager.Current.IsPrepared();
        }

        public System.TimeSpan Position
        {
            get
            {
                try
                {
                    return MediaManager.CrossMediaManager.Current.Position;
                }
                catch
                {
                    // Any exception from the manager reads as a zero position instead of
                    // propagating.
                    return new System.TimeSpan(0);
                }
            }
        }

        public System.TimeSpan Duration
        {
            get
            {
                try
                {
                    return MediaManager.CrossMediaManager.Current.Duration;
                }
                catch
                {
                    // Likewise any exception reads as a zero duration, so callers cannot tell a
                    // failure from an empty clip.
                    return new System.TimeSpan(0);
                }
            }
        }

        public void AddFinishedEvent(EventHandler e)
        {
            // Attached once: again after the last listener was removed, and not twice.
            MediaManager.CrossMediaManager.Current.MediaItemFinished -= OnFinishedAndroid;
            MediaManager.CrossMediaManager.Current.MediaItemFinished += OnFinishedAndroid;
            finishedEvents.Add(e);
        }

        public void RemoveFinishedEvent(EventHandler e)
        {
            finishedEvents.Remove(e);
            // Detaching happens only once the list is empty, and the next AddFinishedEvent undoes
            // it.
            if (finishedEvents.Count == 0)
                MediaManager.CrossMediaManager.Current.MediaItemFinished -= OnFinishedAndroid;
        }

        void OnFinishedAndroid(object sender, EventArgs e)
        {
            // A finished signal while the position reads zero restarts playback instead of
            // notifying listeners.
            if (MediaManager.CrossMediaManager.Current.Position.TotalMilliseconds == 0)
            {
                Play();
                return;
            }
            // Listeners get the manager's sender and args unchanged; an exception from one stops
            // the rest from running.
            foreach (EventHandler toExecute in finishedEvents)
            {
                toExecute(sender, e);
            }
        }
    }

    class iOSVideoPlayer : IPlatformVideoPlayer
    {
        Xamarin.CommunityToolkit.UI.Views.MediaElement iOSPlayer;
        /// <summary>
        /// Set by Pause and cleared by Play; while it is set, Position stops resampling and keeps
        /// returning the last sample.
        /// </summary>
        bool paused = false;
        /// <summary>
        /// Null until the first Play, which is how Play makes its IPlatformImage call only once;
        /// after that it holds the time of the last Play.
        /// </summary>
        DateTime? startedPlay = null;
        /// <summary>
        /// Latest sample of the element's position; Position takes a new one once 200 ms have
        /// passed since TakenAt.
        /// </summary>
        Snapshot firstPos = null;
        Snapshot timeStop = null;
        /// <summary>
        /// Start and length of the current run of resamples that found the position unchanged; a
        /// resample that sees movement resets the count to zero.
        /// </summary>
        int timeStopCount = 0;
        /// <summary>
        /// Position in ms returned by Position; -1 means no sample yet, and Play, Stop and SeekTo
        /// reset it so the next read samples the element directly.
        /// </summary>
        double lastMS = -1;
        /// <summary>
        /// Serialises Position reads, because each read changes the sampling fields.
        /// </summary>
        object positionGetLock = new object();

        public enum States
        {
            Player,
            Paused,
            DateTime,
        }

        class Snapshot
        {
            /// <summary>
            /// Pairs a wall-clock time with the element's position in ms at that moment.
            /// </summary>
            public DateTime TakenAt;
            public double iOSPlayerMSAtTime;
        }

        public iOSVideoPlayer()
        {
            iOSPlayer = new Xamarin.CommunityToolkit.UI.Views.MediaElement();
            iOSPlayer.Aspect = Aspect.AspectFit;
            iOSPlayer.InputTransparent = true;
            iOSPlayer.AutoPlay = false;
            iOSPlayer.VerticalOptions = LayoutOptions.FillAndExpand;
            iOSPlayer.ShowsPlaybackControls = false;
        }

        public void Play()
        {
            if (!startedPlay.HasValue)
                ContainerLocator.Container.Resolve<Galnovik.Services.IPlatformImage>().DontCastMediaElement(iOSPlayer);
            paused = false;
            startedPlay = System.DateTime.Now;
            firstPos = null;
            lastMS = -1;
            iOSPlayer.Play();
        }

        public void Pause()
        {
            paused = true;
            iOSPlayer.Pause();
            // Seeking to the element's own position also clears the cached sample, so the first
            // Position read after pausing takes a fresh value.
            this.SeekTo(iOSPlayer.Position);
        }

        public void Stop()
        {
            firstPos = null;
            lastMS = -1;
            iOSPlayer.Stop();
        }

        public void SeekTo(System.TimeSpan position)
        {
            firstPos = null;
            lastMS = -1;
            iOSPlayer.Position = position;
        }

        public void AddFinishedEvent(EventHandler e)
        {
            // Unlike the Android wrapper, listeners attach straight to the element's MediaEnded,
            // with no zero-position check.
            iOSPlayer.MediaEnded += e;
        }

        public void RemoveFinishedEvent(EventHandler e)
        {
            iOSPlayer.MediaEnded -= e;
        }

        public View GetView => iOSPlayer;

        public string Source
        {
            set => iOSPlayer.Source = value;
        }

        public bool Buffering
        {
            // Opening also counts, so a source that is still loading reads as buffering.
            get => iOSPlayer.CurrentState == Xamarin.CommunityToolkit.UI.Views.MediaElementState.Buffering ||
                   iOSPlayer.CurrentState == Xamarin.CommunityToolkit.UI.Views.MediaElementState.Opening;
        }

        public System.TimeSpan Position
        {
            get
            {
                try
                {
                    lock (positionGetLock)
                    {
                        if (lastMS == -1)
                        {
                            firstPos = new Snapshot() { TakenAt = System.DateTime.Now, iOSPlayerMSAtTime = iOSPlayer.Position.TotalMilliseconds };
                            lastMS = firstPos.iOSPlayerMSAtTime;
                        }
                        else
                        {
                            var timeSpotedTotalSeconds = System.DateTime.Now - firstPos.TakenAt;
                            // Reads within 200 ms of the last sample, and any read while paused,
                            // return the cached lastMS without querying the element.
                            if (timeSpotedTotalSeconds.TotalMilliseconds >= 200 && !paused)
                            {
                                // Example: a sample of 3000 ms is taken at t=0, and reads at
                                // t=200, 400, … keep finding 3000. The count then goes 1, 2, 3, 4,
                                // 5, and timeStop keeps the first stalled read at about t=200.
                                if (lastMS == iOSPlayer.Position.TotalMilliseconds)
                                {
                                    if (timeStopCount == 0)
                                        timeStop = new Snapshot() { TakenAt = System.DateTime.Now, iOSPlayerMSAtTime = iOSPlayer.Position.TotalMilliseconds };
                                    timeStopCount++;
                                }
                                else
                                {
                                    timeStopCount = 0;
                                }
                                // From the fifth unchanged resample in a row, every further
                                // resample tracks one error. Runs stuck at 0 ms are never
                                // reported, because the previous sample then reads 0.
                                if (timeStopCount >= 5 && firstPos.iOSPlayerMSAtTime > 0)
                                {
                                    var attachment = Microsoft.AppCenter.Crashes.ErrorAttachmentLog.AttachmentWithText(
                                        $"Stop detected at {timeStop.TakenAt:HH-mm-ss-fff} (video time {timeStop.iOSPlayerMSAtTime:n0}ms), it is now {System.DateTime.Now:HH-mm-ss-fff}. Player State is {iOSPlayer.CurrentState}.", "iOSPlayer.txt");
                                    Microsoft.AppCenter.Crashes.Crashes.TrackError(new VideoPlayerException(), null, attachment);
                                }
                                // Resampling after every check starts the 200 ms window again.
                                firstPos = new Snapshot() { TakenAt = System.DateTime.Now, iOSPlayerMSAtTime = iOSPlayer.Position.TotalMilliseconds };
                                lastMS = firstPos.iOSPlayerMSAtTime;
                            }
                        }
                        return System.TimeSpan.FromMilliseconds(lastMS);
                    }
                }
                catch
                {
                    // Any failure inside the block, error tracking included, is logged and reads
                    // as zero.
                    Serilog.Log.Error("IOS video player Position threw an exception and will return 0");
                    return System.TimeSpan.FromSeconds(0);
                }
            }
        }

        public System.TimeSpan Duration
        {
            get
            {
                // An unknown duration reads as zero.
                if (!iOSPlayer.Duration.HasValue)
                    return System.TimeSpan.FromSeconds(0);
                return iOSPlayer.Duration.Value;
            }
        }
    }

    /// <summary>
    /// Exception passed to Crashes.TrackError for stall reports; the details go in the text
    /// attachment instead.
    /// </summary>
    public class VideoPlayerException : System.Exception
    {
        public VideoPlayerException()
        {
        }
    }

    public static class PlatformVideoPlayer
    {
        public static IPlatformVideoPlayer Instantiate()
        {
            // Every platform other than iOS, UWP included, gets the MediaManager wrapper.
            if (Device.RuntimePlatform == "iOS")
                return new iOSVideoPlayer();
            return new AndroidVideoPlayer();
        }
    }
}
