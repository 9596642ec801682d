/*
 * Maps each workout kind to its feature flags, display label and relative content and history
 * paths, and maps workout type strings back to a kind. Many enum names are aliases sharing one
 * value, so every lookup and switch here treats all aliases of a kind alike. HasProperty reads the
 * flag dictionary, while the three string methods and FromString are separate switches that fall
 * back to an empty string or NULL.
 */
namespace Galnovik.Services.Content
{
  using System.Collections.Generic;

  /// <summary>
  /// A class that providess information about The different workout types available from the API, and their respective properties supported
  /// </summary>
  public static class ContentTypes
  {


    /// <summary>
    /// Bit flags of one bit each (1, 2, 4, 8, 16), so a kind's entry in WorkoutProperties is their
    /// bitwise OR; the names after CanChallenge add no bits.
    /// </summary>
    public enum Properties
    {
      HasNotes = 1 << 0,
      HasAudio = 1 << 1,
      HasVideo = 1 << 2,
      RespectsDifficulty = 1 << 3,
      CanChallenge = 1 << 4,

      // Other names callers use for the same flags.
      LoadNotes = HasNotes,
      Video = HasVideo,
      IsVideo = HasVideo,
      Terrain = RespectsDifficulty,
      IsMatch = CanChallenge
    }


    /// <summary>
    /// The callers name the same kinds in several schemes; each name below the first of a group is
    /// an alias of it. Names the code tells apart from every kind (Community, Tutorial, Punchcode,
    /// Breath, FourMinuteSprint) have values of their own above HighestWorkoutType.
    /// </summary>
    public enum WorkoutTypes
    {
      /// <summary>
      /// Zero is also the default of an unset field, which WorkoutResult uses to tell that its type
      /// has not been parsed yet.
      /// </summary>
      NULL = 0,
      None = NULL, Unknown = NULL,
      PunchTrack = 1,
      Song = PunchTrack, PunchTracks = PunchTrack, Quickplay = PunchTrack, QUICKPLAY = PunchTrack, Punchtrack = PunchTrack,
      Gameplay = PunchTrack, Moonboxer = PunchTrack, Dashboxer = PunchTrack, Musicboxer = PunchTrack, Boxing = PunchTrack,
      Rounds = PunchTrack, Default = PunchTrack, Burnout = PunchTrack, Core = PunchTrack,
      Thumboxer = 2,
      Thumb = Thumboxer, Mashup = Thumboxer, AllWorkoutTypes = Thumboxer,
      TrainerClass = 5,
      Trainer = TrainerClass, Trainers = TrainerClass, TRAINER = TrainerClass, LedTrainer = TrainerClass, Soundboxer = TrainerClass,
      Restoreboxer = TrainerClass, Strikes = TrainerClass, Endless = TrainerClass, Sprint = TrainerClass, FreePlay = TrainerClass,
      IntervalTraining = TrainerClass, PathoftheMonkMode = TrainerClass, FourMinuteCountdown = TrainerClass, Handwerk_Random = TrainerClass,
      BuildAndRestore = 6,
      Builds = BuildAndRestore, BUILD_RESTORE = BuildAndRestore, Strength = BuildAndRestore, Buildboxer = BuildAndRestore,
      Relayboxer = BuildAndRestore, Boss = BuildAndRestore, Endurance = BuildAndRestore, OfficalStrengthWorkout = BuildAndRestore,
      FreeFormPractice = BuildAndRestore, PointCali = BuildAndRestore,
      Freestyle = 7,
      FREESTYLE = Freestyle, Trailboxer = Freestyle, Free_Practice = Freestyle,
      SparringSession = 8,
      Sparring = SparringSession, SPARRING = SparringSession, TrainerLedSparring = SparringSession, Gunboxer = SparringSession,
      Mapboxer = SparringSession, Liteboxing = SparringSession, EvenMore = SparringSession, Striker = SparringSession,
      Freeplay = SparringSession, PerformancePursuit = SparringSession, StepLBX = SparringSession,
      FourMinuteFlowCountdown = SparringSession, Match = SparringSession,
      IntroVideo = 9,
      Videos = IntroVideo, Orientation = IntroVideo, Intro = IntroVideo, Introduction = IntroVideo, GettingStarted = IntroVideo,
      Shadowboxer = IntroVideo, Challenge = IntroVideo, GoVideo = IntroVideo,
      MittDrill = 10,
      Mitt = MittDrill, MittDrills = MittDrill, MITT = MittDrill, Mobility = MittDrill, RhythmLBX = MittDrill, Dog = MittDrill,
      Community = 11,
      Community_Challenge = Community,
      Tutorial = 12,
      Punchcode = 13,
      Breath = 14,
      FourMinuteSprint = 15,
      ViewingHistory = int.MaxValue,
      All = ViewingHistory, Base = ViewingHistory, Undefined = ViewingHistory
	}

    /// <summary>
    /// Keyed by value, so an alias such as Song finds the PunchTrack entry. Only the nine listed
    /// kinds have entries, so HasProperty must be given one of them; the indexer throws
    /// KeyNotFoundException for Community, Tutorial, Punchcode, Breath, FourMinuteSprint or
    /// ViewingHistory.
    /// </summary>
    private static Dictionary<WorkoutTypes, int> WorkoutProperties = new Dictionary<WorkoutTypes, int>()
    {
        { WorkoutTypes.TrainerClass,    (int) Properties.HasNotes | (int) Properties.HasVideo | (int) Properties.CanChallenge },
        { WorkoutTypes.SparringSession, (int) Properties.HasNotes | (int) Properties.HasVideo | (int) Properties.CanChallenge },
        { WorkoutTypes.BuildAndRestore, (int) Properties.HasVideo },
        { WorkoutTypes.IntroVideo,      (int) Properties.HasVideo },
        { WorkoutTypes.PunchTrack,      (int) Properties.HasNotes | (int) Properties.RespectsDifficulty | (int) Properties.HasAudio | (int) Properties.CanChallenge },
        { WorkoutTypes.Thumboxer,       (int) Properties.HasNotes | (int) Properties.RespectsDifficulty | (int) Properties.HasAudio },
        { WorkoutTypes.Freestyle,       0 },
        { WorkoutTypes.MittDrill,       (int) Properties.HasNotes | (int) Properties.HasVideo | (int) Properties.CanChallenge },
        { WorkoutTypes.NULL,            0 }
    };

    /// <summary>
    /// Equals MittDrill's value; the kinds numbered past it have no flags, labels or paths in this
    /// class.
    /// </summary>
    public static int HighestWorkoutType = 10;

    /// <summary>
    /// Tests whether any bit of property is set in the kind's mask. For PunchTrack the mask is
    /// 1|8|2|16 = 27, so HasAudio (2) gives 27 &amp; 2 = 2 and true, while HasVideo (4) gives 0 and
    /// false. A combined property such as HasNotes|HasVideo is true if either bit is present.
    /// </summary>
    public static bool HasProperty(WorkoutTypes workout, Properties property)
    {
      return ((WorkoutProperties[workout] & (int)property) > 0);
    }

    /// <summary>
    /// Only TrainerClass, SparringSession, PunchTrack and MittDrill have singular and plural forms,
    /// so forceSingular changes nothing for the others. Aliases share a label: Trainer yields
    /// "Trainer Classes". Thumboxer, NULL and the kinds past HighestWorkoutType give an empty
    /// string.
    /// </summary>
    public static string ToString(WorkoutTypes workout, bool forceSingular = false)
    {
      switch (workout)
      {
        case WorkoutTypes.TrainerClass:
          return forceSingular ? "Trainer Class" : "Trainer Classes";

        case WorkoutTypes.SparringSession:
          return forceSingular ? "Sparring Session" : "Sparring Sessions";

        case WorkoutTypes.BuildAndRestore:
          return "Strength Training";

        case WorkoutTypes.IntroVideo:
          return "Galnovik Technique";

        case WorkoutTypes.PunchTrack:
          return forceSingular ? "Punch Track" : "Punch Tracks";

		      case WorkoutTypes.Freestyle:
          return "Freestyle";

		      case WorkoutTypes.MittDrill:
          return forceSingular ? "Mitt Drill" : "Mitt Drills";

          default:
          return string.Empty;
      }
    }

    /// <summary>
    /// Relative content path for a kind; Freestyle, Thumboxer, NULL and every kind past
    /// HighestWorkoutType get an empty string, meaning no content path.
    /// </summary>
    public static string ToContentURL(WorkoutTypes workout)
    {
      switch (workout)
      {
        case WorkoutTypes.TrainerClass:
          return "content/trainers";

        case WorkoutTypes.SparringSession:
          return "content/sparring";

        case WorkoutTypes.BuildAndRestore:
          return "content/build_and_restore";

        case WorkoutTypes.IntroVideo:
          return "content/intro";

        case WorkoutTypes.PunchTrack:
          return "content/songs";

        case WorkoutTypes.MittDrill:
          return "content/mitt";

        default:
          return string.Empty;
      }
    }

    /// <summary>
    /// Unlike ToContentURL, this has a path for Freestyle but none for IntroVideo, and PunchTrack
    /// maps to the quickplay path instead of songs.
    /// </summary>
    public static string ToHistoryURL(WorkoutTypes workout)
    {
      switch (workout)
      {
        case WorkoutTypes.TrainerClass:
          return "workouts/trainer";

        case WorkoutTypes.SparringSession:
          return "workouts/sparring";

        case WorkoutTypes.BuildAndRestore:
          return "workouts/build_and_restore";

        case WorkoutTypes.Freestyle:
          return "workouts/freestyle";

        case WorkoutTypes.PunchTrack:
          return "workouts/quickplay";

        case WorkoutTypes.MittDrill:
          return "workouts/mitt";

        default:
          return string.Empty;
      }
    }

    /// <summary>
    /// Exact, case-sensitive match; a null or unrecognised string falls to default and gives NULL.
    /// BUILD_AND_RESTORE lacks the _WORKOUT suffix the other five carry, and no string maps to
    /// Thumboxer, IntroVideo or any kind past HighestWorkoutType.
    /// </summary>
    public static WorkoutTypes FromString(string s)
    {
      switch (s)
      {
        case "BUILD_AND_RESTORE":
          return WorkoutTypes.BuildAndRestore;

        case "QUICKPLAY_WORKOUT":
          return WorkoutTypes.PunchTrack;

        case "FREESTYLE_WORKOUT":
          return WorkoutTypes.Freestyle;

        case "TRAINER_WORKOUT":
          return WorkoutTypes.TrainerClass;

        case "SPARRING_WORKOUT":
          return WorkoutTypes.SparringSession;

        case "MITT_WORKOUT":
          return WorkoutTypes.MittDrill;

        default:
          return WorkoutTypes.NULL;
      }
    }
  }
}
