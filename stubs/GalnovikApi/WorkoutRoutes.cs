// Stand-in for the app's REST backend (which can't be had): saved workouts (save, list, hide) and
// 1v1 matches (winner from the two workouts' scores).
using static GalnovikApi.GalnovikServer;

namespace GalnovikApi;

public record WorkoutIn(string CompletedAt, int PlayTimeSeconds, int PunchesThrown, int PunchesHit, int Percent, int Score, int MaxCombo,
    int Difficulty, float? ForceRating, float? Velocity, float? Timing, float? Location, float? HandsUp, int? CaloriesBurned, string DeviceType);

public record MatchIn(int? Id, string Status, int? WorkoutId, string ChallengedUuid, int ChallengerWorkoutId);

public static class WorkoutRoutes
{
    /// <summary>Workout kind in the route -> catalogue type of its content.</summary>
    static readonly Dictionary<string, string> kinds = new()
    {
        ["quickplay"] = "songs", ["trainer"] = "trainers", ["sparring"] = "sparring", ["build_and_restore"] = "build_and_restore",
        ["mitt"] = "mitt", ["intro"] = "intro", ["freestyle"] = null,
    };

    /// <summary>Status names the app sends besides the plain ones (enum aliases), and what they mean here.</summary>
    static readonly Dictionary<string, string[]> statusAliases = new()
    {
        ["Waiting"] = ["NEW", "VIEWED"], ["PendingSelf"] = ["ACCEPTED"], ["ClosedFinalResults"] = ["COMPLETED"],
    };

    /// <summary>The app may send NaN for an average it couldn't take: kept as no value.</summary>
    static float? Finite(float? v) => v is { } x && float.IsFinite(x) ? x : null;

    static string[] Statuses(string name) => statusAliases.GetValueOrDefault(name ?? "", [name]);

    public static void Map(RouteGroupBuilder my, Store s)
    {
        my.MapGet("/workouts/{kind}", (HttpContext c, string kind, string start, string end) =>
        {
            if (!kinds.ContainsKey(kind) || kind == "intro") return Results.NotFound();
            // Dates come as "o" text, unencoded, so a "+" offset arrives as a space.
            DateTime? Parse(string v) => DateTimeOffset.TryParse(v?.Replace(' ', '+'), out var d) ? d.UtcDateTime : null;
            var from = Parse(start);
            var to = Parse(end);
            lock (s)
                return Results.Json(new
                {
                    workouts = s.WorkoutsOf(Me(s, c).Uuid).Where(w => w.Kind == kind && !w.Hidden && (from == null || w.At >= from) && (to == null || w.At <= to))
                        .OrderByDescending(w => w.At).Select(w => WorkoutJson(s, c, w)).ToList(),
                });
        });

        my.MapPost("/workouts/{kind}/{contentId?}", (HttpContext c, string kind, string contentId, WorkoutIn r) =>
        {
            if (!kinds.TryGetValue(kind, out var type) || (type == null) != (contentId == null) || r == null) return Results.NotFound();
            var me = Me(s, c);
            lock (s)
            {
                if (contentId != null && s.ItemById(contentId)?.Type != type) return Results.NotFound();
                var w = new Workout
                {
                    Id = s.NextId(), Uuid = me.Uuid, Kind = kind, ContentId = contentId, CompletedAt = r.CompletedAt, DeviceType = r.DeviceType,
                    At = DateTimeOffset.TryParse(r.CompletedAt, out var at) ? at.UtcDateTime : DateTime.UtcNow, PlayTime = r.PlayTimeSeconds,
                    Punches = r.PunchesThrown, Hit = r.PunchesHit, Percent = r.Percent, Score = r.Score, MaxCombo = r.MaxCombo, Difficulty = r.Difficulty,
                    Calories = r.CaloriesBurned, Force = Finite(r.ForceRating), Velocity = Finite(r.Velocity), Timing = Finite(r.Timing), Location = Finite(r.Location),
                    HandsUp = Finite(r.HandsUp),
                };
                w.CompletedAt ??= w.At.ToString("o");
                // A personal best beats every earlier score of this user on the same content (and difficulty, for punch tracks).
                w.Best = contentId != null && kind is not ("intro" or "build_and_restore") && s.WorkoutsOf(me.Uuid)
                    .Where(o => o.ContentId == contentId && (kind != "quickplay" || o.Difficulty == w.Difficulty)).All(o => o.Score < w.Score);
                s.Db.Workouts.Add(w);
                s.Save();
                if (kind == "intro") return Results.Json(new { id = w.Id.ToString() });
                return Results.Json(new { achievements = Array.Empty<string>(), workoutId = w.Id, isPersonalBest = w.Best, socialImages = new[] { Url(c, $"/media/social/{w.Id}.png") } });
            }
        });

        foreach (var hide in new[] { true, false })
            my.MapPut(hide ? "/workouts/hide/{id}" : "/workouts/unhide/{id}", (HttpContext c, int id) =>
            {
                lock (s)
                {
                    var w = s.WorkoutById(id);
                    if (w == null || w.Uuid != Me(s, c).Uuid) return Results.NotFound();
                    w.Hidden = hide;
                    s.Save();
                    return Results.Json(new { workoutId = id, hidden = hide });
                }
            });

        my.MapGet("/challenges/p2p", (HttpContext c, DateTime? start, DateTime? end, bool? onlyFollowing, string status) =>
        {
            var me = Me(s, c);
            var statuses = status?.Split(',').SelectMany(Statuses).ToHashSet();
            lock (s)
            {
                var list = s.Db.Matches.Where(m => m.Challenger == me.Uuid || m.Challenged == me.Uuid).ToList();
                list.ForEach(m => Expire(s, m));
                list = list.Where(m => (start == null || m.CreatedAt.Date >= start) && (end == null || m.CreatedAt.Date <= end)
                    && (onlyFollowing != true || me.Following.Contains(m.Challenger == me.Uuid ? m.Challenged : m.Challenger))
                    && (statuses == null || statuses.Contains(m.Status))).OrderByDescending(m => m.CreatedAt).ToList();
                return Results.Json(new
                {
                    challenges = list.Select(m => MatchJson(s, c, m)).ToList(),
                    theirWins = list.Count(m => m.Winner != null && m.Winner != me.Uuid),
                    myWins = list.Count(m => m.Winner == me.Uuid),
                });
            }
        });

        my.MapPost("/challenges/p2p", (HttpContext c, MatchIn r) =>
        {
            var me = Me(s, c);
            lock (s)
            {
                var w = s.WorkoutById(r.ChallengerWorkoutId);
                if (s.UserByUuid(r.ChallengedUuid) == null || r.ChallengedUuid == me.Uuid || w?.Uuid != me.Uuid || w.ContentId == null)
                    return Results.NotFound();
                var m = new Match
                {
                    Id = s.NextId(), Status = "NEW", Challenger = me.Uuid, Challenged = r.ChallengedUuid, ContentId = w.ContentId,
                    Difficulty = w.Difficulty, DeviceType = w.DeviceType, ChallengerWorkout = w.Id, CreatedAt = DateTime.UtcNow,
                };
                s.Db.Matches.Add(m);
                s.Save();
                return Results.Json(MatchJson(s, c, m));
            }
        });

        my.MapPut("/challenges/p2p", (HttpContext c, MatchIn r) =>
        {
            var me = Me(s, c);
            lock (s)
            {
                var m = s.Db.Matches.FirstOrDefault(x => x.Id == r.Id && (x.Challenger == me.Uuid || x.Challenged == me.Uuid));
                if (m == null) return Results.NotFound();
                var now = DateTime.UtcNow;
                Expire(s, m);
                var open = m.Status is "NEW" or "VIEWED" or "ACCEPTED";
                switch (Statuses(r.Status)[^1])
                {
                    case "VIEWED" when m.Challenged == me.Uuid:
                        m.ViewedAt ??= now;
                        if (m.Status == "NEW") m.Status = "VIEWED";
                        break;
                    case "ACCEPTED" when open && m.Challenged == me.Uuid:
                        (m.Status, m.ViewedAt, m.AcceptedAt) = ("ACCEPTED", m.ViewedAt ?? now, now);
                        break;
                    case "DECLINED" when open && m.Challenged == me.Uuid:
                        (m.Status, m.DeclinedAt) = ("DECLINED", now);
                        break;
                    // The challenged user's workout on the same content closes the match; the higher score wins (a tie has no winner).
                    case "COMPLETED" when open && m.Challenged == me.Uuid && s.WorkoutById(r.WorkoutId) is { } w && w.Uuid == me.Uuid && w.ContentId == m.ContentId:
                        var theirs = s.WorkoutById(m.ChallengerWorkout);
                        (m.Status, m.ChallengedWorkout, m.CompletedAt, m.AcceptedAt) = ("COMPLETED", w.Id, now, m.AcceptedAt ?? now);
                        m.Winner = w.Score > theirs.Score ? m.Challenged : w.Score < theirs.Score ? m.Challenger : null;
                        break;
                }
                s.Save();
                return Results.Json(MatchJson(s, c, m));
            }
        });
    }

    /// <summary>Open matches expire 7 days after they were made.</summary>
    static void Expire(Store s, Match m)
    {
        if (m.Status is "NEW" or "VIEWED" or "ACCEPTED" && m.CreatedAt.AddDays(7) < DateTime.UtcNow)
        {
            (m.Status, m.ExpiredAt) = ("EXPIRED", m.CreatedAt.AddDays(7));
            s.Save();
        }
    }

    public static object MatchJson(Store s, HttpContext c, Match m)
    {
        var item = s.ItemById(m.ContentId);
        var (er, ed) = (s.UserByUuid(m.Challenger), s.UserByUuid(m.Challenged));
        var (ew, dw) = (s.WorkoutById(m.ChallengerWorkout), s.WorkoutById(m.ChallengedWorkout));
        return new
        {
            id = m.Id, status = m.Status, deviceType = m.DeviceType, createdAt = m.CreatedAt, viewedAt = m.ViewedAt, acceptedAt = m.AcceptedAt,
            declinedAt = m.DeclinedAt, expiredAt = m.ExpiredAt, completedAt = m.CompletedAt, contentId = m.ContentId,
            contentType = item?.Type switch { "songs" => "SONG_CONTENT", null => null, var t => t.ToUpperInvariant() + "_CONTENT" },
            contentImageURL = Url(c, $"/media/images/{m.ContentId}.png"), contentDisplayName = item?.Name,
            contentArtist = item == null ? null : s.Cat.People.GetValueOrDefault(item.By.ToString()), contentDifficulty = m.Difficulty,
            contentIsPremium = item?.Premium ?? false,
            challengerUuid = er.Uuid, challengerDisplayName = er.DisplayName, challengerProfileImage = Picture(c, er),
            challengerLocation = (string)er.Answers["location"], challengerWorkoutId = ew?.Id, challengerScore = ew?.Score,
            challengerVelocity = ew?.Velocity, challengerTiming = ew?.Timing, challengerLocationResult = ew?.Location,
            challengedUuid = ed.Uuid, challengedDisplayName = ed.DisplayName, challengedProfileImage = Picture(c, ed),
            challengedLocation = (string)ed.Answers["location"], challengedWorkoutId = dw?.Id, challengedScore = dw?.Score,
            challengedVelocity = dw?.Velocity, challengedTiming = dw?.Timing, challengedLocationResult = dw?.Location,
            winnerUuid = m.Winner,
        };
    }
}
