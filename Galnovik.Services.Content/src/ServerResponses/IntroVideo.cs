/*
 * Serializable records describing intro videos, plus the wrapper whose introContentItems field
 * holds them.
 */
using System;
using System.Collections.Generic;

namespace Galnovik.Services.Content.ServerResponses
{
    [Serializable]
    public class IntroVideo
    {
        public string id;
        public string displayName;
        public string description;
        public int lengthInSeconds;
        /// <summary>
        /// Kept as a raw string; nothing here parses it into a DateTime.
        /// </summary>
        public string publishedDate;
        public string coverArtUrl;
        public bool userHasPlayed;
        public string videoUrl;
    }

    [Serializable]
    public class IntroVideoList
    {
        public List<IntroVideo> introContentItems;
    }
}
