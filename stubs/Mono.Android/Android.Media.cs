// Stand-in for Mono.Android's Android.Media.AudioManager: a plain volume state (0..15 per stream, remembered).
using System;
using System.Collections.Generic;

namespace Android.Media
{
    public enum Stream
    {
        Music = 3
    }

    [Flags]
    public enum VolumeNotificationFlags
    {
        Vibrate = 16
    }

    public class AudioManager : Java.Lang.Object
    {
        const int MaxVolume = 15;

        internal static readonly AudioManager Instance = new AudioManager();

        readonly Dictionary<Stream, int> volumes = new Dictionary<Stream, int>();

        AudioManager()
        {
        }

        /// <summary>
        /// Every stream reports 15 here, whereas on Android the maximum depends on the stream and
        /// the device.
        /// </summary>
        public int GetStreamMaxVolume(Stream streamType) => MaxVolume;

        public int GetStreamVolume(Stream streamType)
        {
            lock (volumes)
                return volumes.TryGetValue(streamType, out var volume) ? volume : MaxVolume / 2;
        }

        public void SetStreamVolume(Stream streamType, int index, VolumeNotificationFlags flags)
        {
            lock (volumes)
                volumes[streamType] = Math.Max(0, Math.Min(MaxVolume, index));
        }
    }
}
