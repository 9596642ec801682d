// Stand-in for Plugin.SimpleAudioPlayer (Xam.Plugin.SimpleAudioPlayer, not served here): the members velreza calls.
using System;
using System.Threading;

namespace Plugin.SimpleAudioPlayer
{
    /// <summary>The shared player and new players.</summary>
    public static class CrossSimpleAudioPlayer
    {
        private static readonly Lazy<ISimpleAudioPlayer> current =
            new Lazy<ISimpleAudioPlayer>(CreateSimpleAudioPlayer, LazyThreadSafetyMode.PublicationOnly);

        public static ISimpleAudioPlayer Current => current.Value;

        public static ISimpleAudioPlayer CreateSimpleAudioPlayer()
        {
            return new SimpleAudioPlayerImplementation();
        }
    }
}
