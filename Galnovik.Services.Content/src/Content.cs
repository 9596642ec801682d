/*
 * Represents one workout track from the content service: display metadata, UI state that raises
 * change notifications, and lazy access to the track's downloaded file. GetFilePath keeps a local
 * copy under Tracks/, checks it against FileSHA1, and downloads it again when forced or when the
 * check fails. GetNotes and GetAudio both read that file. For audio types they share one parsed
 * LAVA object, loaded on first use. Notes are cached for one southpaw/difficulty pair at a time.
 * NumInPlaylist reads the static ContentSelection playlist, and its change event fires only when
 * UpdateNumInPlaylist is called.
 */
using Galnovik.Services.Content.ServerResponses;
using Galnovik.FileProcessing;
using Galnovik.Services.Content;
using Galnovik.Services.HeadUnit.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using static Galnovik.Services.Content.ContentTypes;
using System.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using velreza.Infrastructure;
using Galnovik.Api.Client;
using Galnovik;

namespace Galnovik.Services.Content
{
    /// <summary>
    /// Cache entry for GetNotes: the parsed notes plus the southpaw flag and difficulty they were
    /// built with.
    /// </summary>
    internal class LoadedNotes
    {
        public List<Note> notes;
        public bool southpaw;
        public int difficulty;

        /// <summary>
        /// True only when the cached notes were loaded for the same key; any other combination
        /// makes GetNotes reload.
        /// </summary>
        public bool Valid(bool southpaw, int difficulty)
        {
            return this.southpaw == southpaw && this.difficulty == difficulty;
        }
    }

    public class Content : INotifyPropertyChanged
    {
        /// <summary>
        /// Cached display strings; null means the Length or IconURL getter has not computed them
        /// yet.
        /// </summary>
        string length, iconURL;//Backing fields
        /// <summary>
        /// Parsed track file for audio workout types, loaded by whichever of GetNotes or GetAudio
        /// runs first and then reused by both.
        /// </summary>
        FileProcessing.LAVA lava;
        /// <summary>
        /// Holds only the most recent notes; asking for a different southpaw/difficulty pair
        /// replaces it.
        /// </summary>
        LoadedNotes notes;
        bool favorite, isSelected;

        string songTitleColor = "#969696";
        string songArtistColor = "#969696";
        string songTimePillColor = "#000000";

        object previewColor = "Transparent";
        string previewImage = "velreza.Images.Playback.PlayButton.svg";

        public WorkoutTypes WorkoutType { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string Artist { get; set; }
        public int ArtistID { get; set; }
        public WorkoutDescription Description { get; set; }
        public List<string> Genres { get; set; }
        public DateTime Published { get; set; }
        public string Date
        {
            get
            {
                // Month and day without leading zeros and a two-digit year, after the word
                // Released.
                return $"Released {Published:M/d/yy}";
            }
        }
        public int LengthSeconds { get; set; }
        public bool SkipCountdown { get; set; }
        public bool TotalPlaceholder { get; set; }
        public string Length
        {
            get
            {
                // Computed once from LengthSeconds and then kept, so later changes to
                // LengthSeconds do not show here.
                if (length == null)
                {
                    return length = TimeDisplay.SecondsToClockString(LengthSeconds);
                }
                else
                {
                    return length;
                }
            }
        }
        public int Intensity { get; set; }
        public int? MaxDifficulty { get; set; }
        public bool UserHasPlayed { get; set; }
        public DateTime? UserLastPlayed { get; set; }
        public string Endpoint { get; set; }
        public string ImageURL { get; set; }
        public string IconURL
        {
            get
            {
                // Built once with a height query appended; unlike TileURL, which is rebuilt on
                // every read, it does not pick up later ImageURL changes.
                if (iconURL == null)
                {
                    return iconURL = ImageURL + "?height=53";
                }
                else
                {
                    return iconURL;
                }
            }
        }
        public string TileURL { get { return ImageURL + "?width=800"; } }
        public string VideoURL { get; set; }
        public List<PunchGap> PunchGaps { get; set; }
        public bool Premium { get; set; }
        /// <summary>
        /// 1-based position of this track in the shared playlist, matched by reference, or an empty
        /// string when absent; the third entry gives "3".
        /// </summary>
        public string NumInPlaylist
        {
            get
            {
                var num = 1;

                foreach (var song in ContentSelection.SelectedSongs)
                {
                    if (song.Track == this)
                    {
                        return num.ToString();
                    }

                    num++;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// NumInPlaylist has no setter to raise its own notification, so callers must call this
        /// after the playlist order changes for bindings to refresh.
        /// </summary>
        public void UpdateNumInPlaylist()
        {
            NotifyPropertyChanged(nameof(NumInPlaylist));
        }

        public string FileSHA1 { get; set; }
        public string WhyRecommended { get; set; } = string.Empty;

        /// <summary>
        /// Returns an empty list for workout types without LoadNotes. Otherwise it reuses the
        /// cached notes when the key matches, or parses MIDI from the LAVA object's midiData for
        /// audio types or from the track file directly for other types. Without deepCopy the caller
        /// receives the cached list itself, so editing it changes later results.
        /// </summary>
        public async Task<List<Note>> GetNotes(bool southpaw, int difficulty = 0, CancellationToken cancellationToken = default, bool deepCopy = false)
        {
            if (!HasProperty(WorkoutType, Properties.LoadNotes))
            {
                return new List<Note>();
            }

            try
            {
                var loaded = notes;
                if (loaded == null || !loaded.Valid(southpaw, difficulty))
                {
                    loaded = new LoadedNotes();
                    loaded.southpaw = southpaw;
                    loaded.difficulty = difficulty;

                    // Audio types carry their MIDI inside the LAVA file, which goes through
                    // GetFilePath only if GetAudio has not already loaded it.
                    if (HasProperty(WorkoutType, Properties.HasAudio))
                    {
                        if (lava == null)
                        {
                            var loadedLava = new FileProcessing.LAVA();
                            var filePath = await GetFilePath(false);
                            loadedLava.Load(filePath);
                            lava = loadedLava;
                        }

                        RyansMIDILibrary library = new RyansMIDILibrary();
                        loaded.notes = library.LoadMIDI(lava.midiData, difficulty, southpaw, cancellationToken);
                    }
                    else
                    {
                        // Non-audio types: the downloaded file is handed to the MIDI loader by
                        // path.
                        var filePath = await GetFilePath(false);
                        RyansMIDILibrary library = new RyansMIDILibrary();
                        loaded.notes = library.LoadMIDI(filePath, difficulty, southpaw, cancellationToken);
                    }

                    // Stored only after loading succeeds, so a load that throws leaves the
                    // previous cache in place.
                    notes = loaded;
                }

                // Each note is rebuilt with new Note(note), so callers can edit the copies without
                // touching the cache.
                if (deepCopy)
                {
                    var deepCopyNotes = new List<Note>();

                    foreach (var note in loaded.notes)
                    {
                        deepCopyNotes.Add(new Note(note));
                    }

                    return deepCopyNotes;
                }
                else
                    return loaded.notes;
            }
            catch (NullReferenceException e)
            {
                // Null dereferences during loading are rethrown as SilentException, with the
                // original exception kept as InnerException.
                throw new SilentException() { InnerException = e };
            }
        }

        /// <summary>
        /// Returns null for types without HasAudio. Otherwise returns a new MemoryStream over the
        /// cached oggData, so each call gets its own read position.
        /// </summary>
        public async Task<Stream> GetAudio()
        {
            if (!HasProperty(WorkoutType, Properties.HasAudio))
            {
                return null;
            }

            try
            {
                if (lava == null)
                {
                    var loadedLava = new FileProcessing.LAVA();
                    var filePath = await GetFilePath(false);
                    loadedLava.Load(filePath);
                    lava = loadedLava;
                }

                return new MemoryStream(lava.oggData);
            }
            catch (NullReferenceException e)
            {
                throw new SilentException() { InnerException = e };
            }
        }

        /// <summary>
        /// Maps Endpoint to a path under Tracks/, creating the folder first. The path is returned
        /// whether or not a download happened.
        /// </summary>
        public async Task<string> GetFilePath(bool forceDownload)
        {
            var filePath = Files.GetFullPath(@"Tracks/" + Endpoint);

            if (!System.IO.Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            }

            // Downloads when forced or when the file on disk does not match FileSHA1; the URL
            // comes from DownloadApi for this Endpoint, and the file is written to the same path.
            if (forceDownload || !ValidateCache(filePath))
            {
                DownloadApi downloadApi = new DownloadApi();
                var downloadURL = await downloadApi.GetDownloadURL(Endpoint);

                using (WebClient wc = new WebClient())
                {
                    await wc.DownloadFileTaskAsync(downloadURL, filePath);
                }
            }

            return filePath;
        }

        bool ValidateCache(string filePath)
        {
            return HashCalculator.MatchesHash(filePath, FileSHA1);
        }

        /// <summary>
        /// Case-insensitive because both sides are lowered: "Rock" matches a stored "rock".
        /// </summary>
        public bool HasGenre(string genre)
        {
            for (var i = 0; i < Genres.Count; i++)
            {
                if (Genres[i].ToLower() == genre.ToLower())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True if at least one of the given genres is present; an empty list gives false.
        /// </summary>
        public bool HasAnyGenre(List<string> genres)
        {
            for (var i = 0; i < genres.Count; i++)
            {
                if (HasGenre(genres[i]))
                {
                    return true;
                }
            }

            return false;
        }

        public string PageTitle
        {
            get
            {
                // Five workout types share "WORKOUT"; any type not listed gets an empty title.
                switch (WorkoutType)
                {
                    case WorkoutTypes.IntervalTraining:
                    case WorkoutTypes.PerformancePursuit:
                    case WorkoutTypes.FreeFormPractice:
                    case WorkoutTypes.Mobility:
                    case WorkoutTypes.Breath:
                        return "WORKOUT";
                    case WorkoutTypes.GettingStarted:
                        return "GETTING STARTED";
                    default:
                        return string.Empty;
                }
            }
        }

        public string SongTitleColor
        {
            get { return songTitleColor; }
            set
            {
                songTitleColor = value;
                NotifyPropertyChanged(nameof(SongTitleColor));
            }
        }

        public string SongArtistColor
        {
            get { return songArtistColor; }
            set
            {
                songArtistColor = value;
                NotifyPropertyChanged(nameof(SongArtistColor));
            }
        }

        public string SongTimePillColor
        {
            get { return songTimePillColor; }
            set
            {
                songTimePillColor = value;
                NotifyPropertyChanged(nameof(SongTimePillColor));
            }
        }

        public bool Favorite
        {
            get { return favorite; }
            set
            {
                favorite = value;
                NotifyPropertyChanged(nameof(Favorite));
                // The assigned value is ignored; the setter only raises StarImage's change event
                // so the icon, which is derived from Favorite, refreshes.
                StarImage = "";
            }
        }

        public string StarImage
        {
            get
            {
                if (!Favorite)
                    return "velreza.Images.Track_Select.StarEmptyShadow.svg";

                return "velreza.Images.Track_Select.StarFilledShadow.svg";
            }
            set { NotifyPropertyChanged(nameof(StarImage)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every caller here passes nameof explicitly; with no subscribers nothing is raised.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public object PreviewColor
        {
            get { return previewColor; }
            set
            {
                // Raises the event only on an actual change; PreviewImage and IsSelected follow
                // the same pattern.
                if (value != previewColor)
                {
                    previewColor = value;
                    NotifyPropertyChanged(nameof(PreviewColor));
                }
            }
        }

        public string PreviewImage
        {
            get { return previewImage; }
            set
            {
                if (value != previewImage)
                {
                    previewImage = value;
                    NotifyPropertyChanged(nameof(PreviewImage));
                }
            }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    NotifyPropertyChanged(nameof(IsSelected));
                }
            }
        }
    }
}
