namespace Galnovik.Services.Content
{
  using System.Collections.Generic;

  /// <summary>
  /// A class that providess information about The different workout types available from the API, and their respective properties supported
  /// </summary>
  public static class ContentTypes
  {


    /// <summary>
    /// Bit flags, OR-ed together into the int values of WorkoutProperties.
    /// </summary>
    public enum Properties
    {
      HasNotes = 1 << 0,
      HasAudio = 1 << 1,
      HasVideo = 1 << 2,
      RespectsDifficulty = 1 << 3,
      CanChallenge = 1 << 4
    }


    public enum WorkoutTypes
    {
      NULL = 0,
      PunchTrack = 1,
      Thumboxer = 2,
      TrainerClass = 5,
      BuildAndRestore = 6,
      Freestyle = 7,
      SparringSession = 8,
      IntroVideo = 9,
      MittDrill = 10,
      ViewingHistory = int.MaxValue
	}

    /// <summary>
    /// HasProperty throws KeyNotFoundException for any type without an entry here, such as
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
    /// Equals MittDrill, the largest value below ViewingHistory; it is a mutable static field.
    /// </summary>
    public static int HighestWorkoutType = 10;

    public static bool HasProperty(this WorkoutTypes workout, Properties property)
    {
      return ((WorkoutProperties[workout] & (int)property) > 0);
    }

    /// <summary>
    /// A static overload, not an override. Thumboxer, NULL and ViewingHistory give an empty string,
    /// and some names ignore forceSingular.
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
    /// Freestyle, Thumboxer, NULL and ViewingHistory have no content path and give an empty string.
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
    /// IntroVideo, Thumboxer, NULL and ViewingHistory have no history path and give an empty
    /// string.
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
    /// Exact, case-sensitive match. Null or unknown strings give NULL, and Thumboxer and IntroVideo
    /// are never returned.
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
