/*
 * Plain serializable records for the server's content payloads. PunchTrack, TrainerClass,
 * SparringSession and BuildRestore each describe one item of a workout kind, and each has a list
 * class wrapping the array the server sends. Artist and PunchGap appear inside those records. The
 * records hold public fields only and no logic, and publishedDate stays a string that is not
 * parsed here.
 */
using System;
using System.Collections.Generic;

namespace Galnovik.Services.Content.ServerResponses
{
    [Serializable]
    public class Artist
    {
        //Used for filtering content by trainer
        public int id;
        public string name;
    }

    [Serializable]
    public class PunchTrack
    {
        public string id;
        public string itemId;
        public string displayName;
        public string description;

        public string status;

        public string imageUrl;

        /// <summary>
        /// Punch tracks embed a full Artist with its numeric id; the other record kinds carry the
        /// artist as a plain string beside trainerName and trainerId.
        /// </summary>
        public Artist artist;

        public int lengthInSeconds;
        public int lengthInHits;
        public int difficulty;
        /// <summary>
        /// Nullable, so a missing value stays null, while a missing difficulty falls back to 0.
        /// </summary>
        public int? maxDifficulty;

        public string sha1Lava;
        public string sha1Sample;
        public string sha1Artwork;

        public List<string> genres;

        public bool isPremium;

        public bool userHasPlayed;
        public DateTime? userLastPlayed;

        public string publishedDate;
    }

    [Serializable]
    public class PunchTrackList
    {
        /// <summary>
        /// Each list wrapper names its array differently: songs here, tracks for trainer classes
        /// and sparring sessions, and content for build/restore items.
        /// </summary>
        public List<PunchTrack> songs;
    }

    /// <summary>
    /// Two integer positions marking the ends of a gap; trainer classes and sparring sessions each
    /// carry a list of them.
    /// </summary>
    [Serializable]
    public class PunchGap
    {
        public int LastPunch;
        public int NextPunch;
    }

    [Serializable]
    public class TrainerClass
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

        //Might be one or the other
        public string artist;
        public string trainerName;

        public int trainerId;

        public string sha1Image;
        public string sha1Midi;

        public string publishedDate;
        public bool userHasPlayed;
        public DateTime? userLastPlayed;

        public bool isPremium;

        public List<PunchGap> gaps;
    }

    [Serializable]
    public class TrainerClassList
    {
        public List<TrainerClass> tracks;
    }

    /// <summary>
    /// Has the same fields as TrainerClass, field for field.
    /// </summary>
    [Serializable]
    public class SparringSession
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

        //Might be one or the other
        public string artist;
        public string trainerName;

        public int trainerId;

        public string sha1Image;
        public string sha1Midi;

        public string publishedDate;

        public bool userHasPlayed;
        public DateTime? userLastPlayed;

        public bool isPremium;

        public List<PunchGap> gaps;
    }

    [Serializable]
    public class SparringSessionList
    {
        public List<SparringSession> tracks;
    }

    /// <summary>
    /// Unlike trainer classes and sparring sessions, this record has no lengthInHits or gaps, and
    /// its status field is named contentStatus.
    /// </summary>
    [Serializable]
    public class BuildRestore
    {
        public string id;
        public string itemId;
        public string publishedDate;

        public string imageUrl;
        public string url;

        public string sha1Image;
        public string sha1Midi;

        public string artist;
        public string trainerName;

        public int trainerId;

        public int difficulty;
        public int lengthInSeconds;

        public string contentStatus;

        public List<string> genres;

        public string displayName;
        public string description;
        public string equipment;
        public string music;

        public bool userHasPlayed;
        public DateTime? userLastPlayed;

        public bool isPremium;
    }

    [Serializable]
    public class BuildRestoreList
    {
        public List<BuildRestore> content;
    }
}
