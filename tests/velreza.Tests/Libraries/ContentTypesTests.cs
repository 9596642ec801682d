/*
 * Pins the static ContentTypes mappings for the WorkoutTypes enum. Catalogue members map to
 * "content/…" routes. Server type strings map to upper-case history members and their "workouts/…"
 * routes. HasProperty is checked for single flags on single members. The enum holds several
 * spellings of a kind's name (Trainers, TRAINER, Trainer), and each case uses the member its
 * mapping is called with.
 */
using Galnovik.Services.Content;
using Xunit;
using static Galnovik.Services.Content.ContentTypes;

namespace velreza.Tests.Libraries
{
    /// <summary>
    /// The content kinds (named in several ways by the callers) and the server's routes and type
    /// strings for them.
    /// </summary>
    public class ContentTypesTests
    {
        /// <summary>
        /// Routes don't always echo the member's name: Builds goes to build_and_restore and Videos
        /// to intro, so those two cases catch a route changed out from under the name.
        /// </summary>
        [Theory]
        [InlineData(WorkoutTypes.Song, "content/songs")]
        [InlineData(WorkoutTypes.Trainers, "content/trainers")]
        [InlineData(WorkoutTypes.Sparring, "content/sparring")]
        [InlineData(WorkoutTypes.Builds, "content/build_and_restore")]
        [InlineData(WorkoutTypes.Videos, "content/intro")]
        [InlineData(WorkoutTypes.Mitt, "content/mitt")]
        public void CatalogueNamesReachTheirContentRoute(WorkoutTypes type, string route)
        {
            Assert.Equal(route, ToContentURL(type));
        }

        /// <summary>
        /// The server string must parse to the history member, and that member must give the route.
        /// All strings but BUILD_AND_RESTORE carry a _WORKOUT suffix that the route drops.
        /// </summary>
        [Theory]
        [InlineData("QUICKPLAY_WORKOUT", WorkoutTypes.QUICKPLAY, "workouts/quickplay")]
        [InlineData("TRAINER_WORKOUT", WorkoutTypes.TRAINER, "workouts/trainer")]
        [InlineData("SPARRING_WORKOUT", WorkoutTypes.SPARRING, "workouts/sparring")]
        [InlineData("BUILD_AND_RESTORE", WorkoutTypes.BUILD_RESTORE, "workouts/build_and_restore")]
        [InlineData("FREESTYLE_WORKOUT", WorkoutTypes.FREESTYLE, "workouts/freestyle")]
        [InlineData("MITT_WORKOUT", WorkoutTypes.MITT, "workouts/mitt")]
        public void ServerResultTypesMatchTheHistoryLists(string serverType, WorkoutTypes historyList, string route)
        {
            Assert.Equal(historyList, FromString(serverType));
            Assert.Equal(route, ToHistoryURL(historyList));
        }

        [Fact]
        public void PropertiesTellWhichKindsLoadNotesAudioDifficultyAndMatches()
        {
            // The flags are independent. A Song both loads notes and has audio, while a Trainer
            // loads notes without audio, so each flag is checked on its own.
            Assert.True(HasProperty(WorkoutTypes.Song, Properties.LoadNotes) && HasProperty(WorkoutTypes.Song, Properties.HasAudio));
            Assert.True(HasProperty(WorkoutTypes.Trainer, Properties.LoadNotes) && !HasProperty(WorkoutTypes.Trainer, Properties.HasAudio));
            // BuildAndRestore is the one kind asserted not to load notes.
            Assert.False(HasProperty(WorkoutTypes.BuildAndRestore, Properties.LoadNotes));
            Assert.True(HasProperty(WorkoutTypes.PunchTrack, Properties.Terrain));
            Assert.False(HasProperty(WorkoutTypes.SparringSession, Properties.Terrain));
            Assert.True(HasProperty(WorkoutTypes.Sparring, Properties.IsMatch));
            Assert.False(HasProperty(WorkoutTypes.IntroVideo, Properties.IsMatch));
            Assert.True(HasProperty(WorkoutTypes.Intro, Properties.Video));
        }
    }
}
