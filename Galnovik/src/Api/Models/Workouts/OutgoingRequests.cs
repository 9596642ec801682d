/*
 * Models workout history records, and compares and sorts them by completion time. Nullable numeric
 * fields keep the raw values, each paired with a capitalised getter that reads 0 when absent.
 * WorkoutType turns the type string into a ContentTypes kind on first use, and the extensions
 * parse completedAt for the pairwise comparison and the newest-first ordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galnovik.Services.HeadUnit.Data;
using Galnovik.Services.Content;

namespace Galnovik.Api.Models.Workouts
{
  [Serializable]
  public class WorkoutResult
  {
    private ContentTypes.WorkoutTypes workoutType;
    public ContentTypes.WorkoutTypes WorkoutType
    {
      // workoutType starts at 0 (NULL), so the first read parses type and caches a recognised
      // kind. A string FromString doesn't know leaves NULL, so it is parsed again on every read,
      // and changing type after a successful read has no effect.
      get
      {
        // PCL doesn't support enum.parse so we had to check this instead
        if (workoutType == ContentTypes.WorkoutTypes.NULL)
          workoutType = ContentTypes.FromString(type);
        return workoutType;
      }
    }

    public int workoutId { get; set; }
    public string completedAt { get; set; }
    public string type { get; set; }
    public int? playTimeSeconds { get; set; }
    /// <summary>
    /// Here and below, the capitalised getter turns a missing value into 0; for example, a null
    /// playTimeSeconds gives PlayTimeSeconds 0.
    /// </summary>
    public int PlayTimeSeconds { get { return playTimeSeconds.GetValueOrDefault(); } }
    public int? punchesThrown { get; set; }
    public int PunchesThrown { get { return punchesThrown.GetValueOrDefault(); } }
    public int? maxCombo { get; set; }
    public int MaxCombo { get { return maxCombo.GetValueOrDefault(); } }
    public float? forceRating { get; set; }
    public float ForceRating { get { return forceRating.GetValueOrDefault(); } }
    public float? velocity { get; set; }
    public float Velocity { get { return velocity.GetValueOrDefault(); } }
    public float? timing { get; set; }
    public float Timing { get { return timing.GetValueOrDefault(); } }
    public float? location { get; set; }
    public float Location { get { return location.GetValueOrDefault(); } }
    public float? handsUp { get; set; }
    public float HandsUp { get { return handsUp.GetValueOrDefault(); } }
    public List<string> socialImages { get; set; }

    public string contentId { get; set; }
    public string displayName { get; set; }
    public string imageUrl { get; set; }
    public int? punchesTotal { get; set; }
    public int PunchesTotal { get { return punchesTotal.GetValueOrDefault(); } }
    public int? punchesHit { get; set; }
    public int PunchesHit { get { return punchesHit.GetValueOrDefault(); } }
    public int? percent { get; set; }
    public int Percent { get { return percent.GetValueOrDefault(); } }
    public int? score { get; set; }
    public int Score { get { return score.GetValueOrDefault(); } }
    public bool isPersonalBest { get; set; }
    public string trainerName { get; set; }
    public DateTime? publishedDate { get; set; }
    public string artistName { get; set; }
    public int? difficulty { get; set; }
  }

  [Serializable]
  public class WorkoutResultsResponse
  {
    /// <summary>
    /// Starts empty, so the list is not null unless null is assigned to it.
    /// </summary>
    public List<WorkoutResult> workouts = new List<WorkoutResult>();
  }

  public static class WorkoutResultExtensions
  {
    /// <summary>
    /// Uses DateTime.TryParse with the current culture; a null or unparseable completedAt gives
    /// null instead of throwing.
    /// </summary>
    public static DateTime? ParseCompletedAt(this WorkoutResult workoutResponse)
    {
      DateTime dt;
      if (DateTime.TryParse(workoutResponse.completedAt, out dt))
        return dt;
      return null;
    }

    /// <summary>
    /// Returns whole seconds between the two completion times: 10:00:05 against 10:00:00 gives 5,
    /// the reverse gives -5, and gaps under a second truncate to 0. A non-WorkoutResult or either
    /// unparseable date also gives 0.
    /// </summary>
    public static int CompareTo(this WorkoutResult workoutResponse, object obj)
    {
      var other = obj as WorkoutResult;

      if (other == null)
        return 0;

      // This is so HorizontalPager can sort these correctly
      var myDate = workoutResponse.ParseCompletedAt();
      var otherDate = other.ParseCompletedAt();

      if (myDate == null || otherDate == null)
        return 0;

      return (int)(myDate.Value - otherDate.Value).TotalSeconds;
    }

    /// <summary>
    /// Drops results whose completedAt doesn't parse, then orders newest first; OrderByDescending
    /// is stable, so equal times keep input order. Execution is deferred, so each enumeration
    /// parses the dates again.
    /// </summary>
    public static IEnumerable<T> ReverseChronologicalSort<T>(this IEnumerable<T> results) where T : WorkoutResult
    {
      return results.Select(x => new { x = x, date = x.ParseCompletedAt() }).Where(n => n.date != null).OrderByDescending(n => n.date).Select(n => n.x);
    }
  }
}
