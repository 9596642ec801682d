/*
 * Serializable records for a drill's metadata, trainer, media links, hashes and per-user play
 * state, plus a wrapper whose tracks field holds the list.
 */
using System;
using System.Collections.Generic;

namespace Galnovik.Services.Content.ServerResponses
{
    [Serializable]
    public class MittDrill
    {
        public string id;
        public string itemId;
        public string displayName;
        public string description;
        public string equipment;
        public string music;
        public int lengthInSeconds;
        public int lengthInHits;
        public string status;
        public List<string> genres;
        public string url;
        public string imageUrl;
        public int difficulty;
        public string artist;
        public string trainerName;
        public int trainerId;
        public string sha1Image;
        /// <summary>
        /// Stored as given; nothing in these classes computes or checks the hash strings.
        /// </summary>
        public string sha1Midi;
        public string publishedDate;
        public bool userHasPlayed;
        /// <summary>
        /// Nullable, so a missing last-played time stays null instead of becoming
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? userLastPlayed;
        public bool isPremium;
    }

    [Serializable]
    public class MittDrillList
    {
        public List<MittDrill> tracks;
    }
}
