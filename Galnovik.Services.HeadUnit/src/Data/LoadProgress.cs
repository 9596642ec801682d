/*
 * Immutable pair of counts giving how many notes have been loaded out of how many are to be
 * loaded.
 */
using Microsoft.AppCenter.Crashes;

namespace Galnovik.Services.HeadUnit.Data {
    public class LoadProgress {
        public readonly int NotesLoaded;
        public readonly int NotesToLoad;

        public LoadProgress(int notesLoaded, int notesToLoad) {
            NotesLoaded = notesLoaded;
            NotesToLoad = notesToLoad;
        }
    }
}
