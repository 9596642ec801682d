/*
 * Keeps the app-wide playlist as a static ordered list of SongSelection entries, each a track plus
 * its chosen difficulty. Entries are matched to tracks by reference, and list position drives
 * next-song lookups. The current song follows the head of the list when the first entry is added,
 * inserted at the front or removed, and AdvanceToNextSong moves it forward. Each assignment to
 * CurrentSong also sets HistorySong under the same lock. MoreInPlaylist, the TryGet methods and
 * AdvanceToNextSong log exceptions with Serilog instead of throwing.
 */
using Galnovik.Services.Content;
using Serilog;
using System;
using System.Collections.Generic;
using static Galnovik.Services.Content.ContentTypes;

namespace velreza.Infrastructure
{
    /// <summary>
    /// Pairs a track with the difficulty chosen for it in the playlist.
    /// </summary>
    public class SongSelection
    {
        public Galnovik.Services.Content.Content Track;
        public int Difficulty;
    }

    public static class ContentSelection
    {
        static List<SongSelection> selectedSongs = new List<SongSelection>();
        /// <summary>
        /// Guards currentSong and historySong.
        /// </summary>
        static object songLock = new object();

        /// <summary>
        /// Returns the live list itself, so its order is exactly what NumInPlaylist and GetIndex
        /// see.
        /// </summary>
        public static IEnumerable<SongSelection> SelectedSongs
        {
            get
            {
                return selectedSongs;
            }
        }

        /// <summary>
        /// True as soon as any selected track is Premium; false for an empty playlist.
        /// </summary>
        public static bool SelectedPremium
        {
            get
            {
                foreach (var song in selectedSongs)
                {
                    if (song.Track.Premium)
                        return true;
                }

                return false;
            }
        }

        static SongSelection currentSong;

        public static SongSelection CurrentSong
        {
            get
            {
                lock (songLock)
                {
                    return currentSong;
                }
            }
            set
            {
                // Monitor locks are reentrant, so the nested lock taken by the HistorySong setter
                // on the same thread does not deadlock.
                lock (songLock)
                {
                    HistorySong = value;
                    currentSong = value;
                }
            }
        }

        static SongSelection historySong;

        /// <summary>
        /// Normally mirrors CurrentSong, but it can be set on its own, in which case it differs
        /// until CurrentSong is next assigned.
        /// </summary>
        public static SongSelection HistorySong
        {
            get
            {
                lock (songLock)
                {
                    return historySong;
                }
            }
            set
            {
                lock (songLock)
                {
                    historySong = value;
                }
            }
        }

        public static bool MoreInPlaylist
        {
            get
            {
                try
                {
                    // With three entries and the current track at index 1, 1 < 2 gives true; at
                    // index 2 it gives false. A null CurrentSong throws, which is logged and
                    // reported as false.
                    return GetIndex(CurrentSong.Track) < selectedSongs.Count - 1;
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);

                    return false;
                }
            }
        }

        public static int? MaxDifficulty
        {
            get
            {
                // Lowest MaxDifficulty across the playlist, so limits 3 and 2 give 2. A single
                // track without a limit makes the result null.
                int difficulty = int.MaxValue;

                foreach (var song in selectedSongs)
                {
                    if (song.Track.MaxDifficulty == null)
                        return null;

                    if (song.Track.MaxDifficulty < difficulty)
                        difficulty = (int)song.Track.MaxDifficulty;
                }

                return difficulty;
            }
        }

        /// <summary>
        /// Returns the track after CurrentSong without moving it; returns false at the end of the
        /// list or on error.
        /// </summary>
        public static bool TryGetNextSong(out Galnovik.Services.Content.Content nextSong)
        {
            nextSong = null;

            try
            {
                if (GetIndex(CurrentSong.Track) < selectedSongs.Count - 1)
                {
                    nextSong = selectedSongs[GetIndex(CurrentSong.Track) + 1].Track;

                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);

                return false;
            }
        }

        /// <summary>
        /// Same as TryGetNextSong, but starts from the given track instead of CurrentSong.
        /// </summary>
        public static bool TryGetNextSongAfter(Galnovik.Services.Content.Content content, out Galnovik.Services.Content.Content nextSong)
        {
            nextSong = null;

            try
            {
                if (GetIndex(content) < selectedSongs.Count - 1)
                {
                    nextSong = selectedSongs[GetIndex(content) + 1].Track;

                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);

                return false;
            }
        }

        public static void Clear()
        {
            selectedSongs.Clear();

            // Also clears HistorySong, through the CurrentSong setter.
            CurrentSong = null;
        }

        public static void Add(SongSelection selection)
        {
            selectedSongs.Add(selection);

            // The first entry added to an empty playlist becomes current automatically.
            if (selectedSongs.Count == 1)
                CurrentSong = selection;
        }

        /// <summary>
        /// Removes only the first entry whose track is this same instance; if nothing matches,
        /// nothing happens.
        /// </summary>
        public static void Remove(Galnovik.Services.Content.Content selection)
        {
            for (int i = 0; i < selectedSongs.Count; i++)
            {
                if (selectedSongs[i].Track == selection)
                {
                    RemoveAt(i);

                    return;
                }
            }
        }

        /// <summary>
        /// Throws for an out-of-range index. Emptying the list clears CurrentSong, and removing the
        /// head makes the new head current; removing any other position leaves CurrentSong as it
        /// is.
        /// </summary>
        public static void RemoveAt(int index)
        {
            selectedSongs.RemoveAt(index);

            if (selectedSongs.Count == 0)
            {
                CurrentSong = null;

                return;
            }

            if (index == 0)
                CurrentSong = selectedSongs[0];
        }

        public static bool Contains(Galnovik.Services.Content.Content selection)
        {
            for (int i = 0; i < selectedSongs.Count; i++)
            {
                if (selectedSongs[i].Track == selection)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses reference comparison and returns -1 when the track is not in the playlist.
        /// </summary>
        public static int GetIndex(Galnovik.Services.Content.Content selection)
        {
            for (int i = 0; i < selectedSongs.Count; i++)
            {
                if (selectedSongs[i].Track == selection)
                {
                    return i;
                }
            }

            return -1;
        }

        public static void InsertAt(SongSelection content, int index)
        {
            selectedSongs.Insert(index, content);

            // Inserting at the front makes the new entry current, just as Add does on an empty
            // list.
            if (index == 0)
                CurrentSong = content;
        }

        public static void AdvanceToNextSong()
        {
            try
            {
                // At the last entry the index runs past the end and throws; the error is logged
                // and CurrentSong stays unchanged.
                CurrentSong = selectedSongs[GetIndex(CurrentSong.Track) + 1];
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Maps a difficulty level to a label. FreeFormPractice, IntervalTraining and
        /// PerformancePursuit use the Beginner to Expert scale, and all other types use Easy to
        /// Expert. Any value other than 1, 2 or 3, including 0 and negatives, falls to the default
        /// case and gets the lowest label. For example, 2 for Mobility gives "Hard", and 5 for
        /// IntervalTraining gives "Beginner".
        /// </summary>
        public static string WordFromDifficulty(int difficulty, WorkoutTypes workoutType, bool toUpper = false)
        {
            if (workoutType == WorkoutTypes.FreeFormPractice || workoutType == WorkoutTypes.IntervalTraining || workoutType == WorkoutTypes.PerformancePursuit)
            {
                switch (difficulty)
                {
                    default:
                        return toUpper ? "BEGINNER" : "Beginner";
                    case 1:
                        return toUpper ? "INTERMEDIATE" : "Intermediate";
                    case 2:
                        return toUpper ? "ADVANCED" : "Advanced";
                    case 3:
                        return toUpper ? "EXPERT" : "Expert";
                }
            }
            else
            {
                //Default app behaviour
                switch (difficulty)
                {
                    default:
                        return toUpper ? "EASY" : "Easy";
                    case 1:
                        return toUpper ? "MEDIUM" : "Medium";
                    case 2:
                        return toUpper ? "HARD" : "Hard";
                    case 3:
                        return toUpper ? "EXPERT" : "Expert";
                }
            }
        }
    }
}
