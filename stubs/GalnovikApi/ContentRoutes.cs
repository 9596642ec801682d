// Stand-in for the app's REST backend (which can't be had): the content catalogue, recommendations,
// filters, downloads, leaderboards computed from saved workouts, and community challenges.
using System.Text.Json.Nodes;
using static GalnovikApi.GalnovikServer;

namespace GalnovikApi;

public record RoundIn(List<int> Workouts);

public static class ContentRoutes
{
    /// <summary>Route segment -> catalogue type, and the key the app reads the list under.</summary>
    static readonly Dictionary<string, (string Type, string Wrapper)> lists = new()
    {
        ["songs"] = ("songs", "songs"), ["trainers"] = ("trainers", "tracks"), ["sparring"] = ("sparring", "tracks"),
        ["mitt"] = ("mitt", "tracks"), ["build_and_restore"] = ("build_and_restore", "content"), ["intro"] = ("intro", "introContentItems"),
    };

    /// <summary>Filter route segment -> catalogue type.</summary>
    static readonly Dictionary<string, string> filterTypes = new()
    {
        ["trainer"] = "trainers", ["sparring"] = "sparring", ["build_and_restore"] = "build_and_restore", ["mitt"] = "mitt", ["song"] = "songs",
    };

    public static void Map(RouteGroupBuilder my, Store s)
    {
        my.MapGet("/content/{type}", (HttpContext c, string type) =>
        {
            if (!lists.TryGetValue(type, out var list)) return Results.NotFound();
            var me = Me(s, c);
            lock (s)
                return Results.Json(new Dictionary<string, object>
                {
                    [list.Wrapper] = s.Cat.Items.Where(i => i.Type == list.Type).Select(i => ItemJson(s, c, me, i)).ToList(),
                });
        });

        // Recommended: content the user hasn't played, their most played genre first, then the most played overall.
        my.MapGet("/content/home", (HttpContext c) =>
        {
            var me = Me(s, c);
            lock (s)
            {
                var mine = s.WorkoutsOf(me.Uuid).Select(w => s.ItemById(w.ContentId)).Where(i => i != null).ToList();
                var genre = mine.SelectMany(i => i.Genres).GroupBy(g => g).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;
                return Results.Json(new
                {
                    recommended = s.Cat.Items.Where(i => i.Type != "intro" && !mine.Contains(i))
                        .OrderByDescending(i => i.Genres.Contains(genre)).ThenByDescending(i => s.Db.Workouts.Count(w => w.ContentId == i.Id)).Take(6)
                        .Select(i => new { id = i.Id, whyRecommended = i.Genres.Contains(genre) ? $"Because you like {genre}" : "Popular with members" }).ToList(),
                });
            }
        });

        my.MapGet("/content/download", (HttpContext c, string id) =>
            s.Cat.Items.Any(i => i.ItemId == id) ? Results.Json(new { url = Url(c, "/media/files/" + id) }) : Results.NotFound());

        my.MapGet("/content/{contentId}/leaderboard", (HttpContext c, string contentId, int? difficulty, bool? followingOnly, int? maxResults) =>
        {
            var me = Me(s, c);
            lock (s)
            {
                var item = s.ItemById(contentId);
                if (item == null) return Results.NotFound();
                // Punch tracks rank per difficulty; classes and drills have one board.
                return Results.Json(Leaderboard(s, c, me, s.Db.Workouts.Where(w => w.ContentId == contentId && (!item.IsSong || w.Difficulty == (difficulty ?? 0)))
                    .Select(w => (w.Uuid, w.Score)), followingOnly == true, maxResults));
            }
        });

        my.MapGet("/filters/trainers/{type}", (string type) => filterTypes.TryGetValue(type, out var t) && t != "songs"
            ? Results.Json(s.Cat.Items.Where(i => i.Type == t).Select(i => i.By).Distinct().Select(id => new { id, name = s.Cat.People[id.ToString()] }))
            : Results.NotFound());
        my.MapGet("/filters/genres/{type}", (string type) => filterTypes.TryGetValue(type, out var t)
            ? Results.Json(s.Cat.Items.Where(i => i.Type == t).SelectMany(i => i.Genres).Distinct().Order().Select((name, n) => new { id = n + 1, name }))
            : Results.NotFound());

        my.MapGet("/challenges/community/active", (HttpContext c) =>
        {
            lock (s)
                return Results.Json(s.Challenges.Where(x => x.StartAt <= DateTime.UtcNow && DateTime.UtcNow < x.EndAt)
                    .Select(x => ChallengeJson(s, c, Me(s, c), x, 0, false, 0)).ToList());
        });
        my.MapGet("/challenges/community/completed", (HttpContext c) =>
        {
            var me = Me(s, c);
            lock (s)
                return Results.Json(s.Challenges.Where(x => Entries(s, me, x).Any(e => e.CompletedAt != null))
                    .Select(x => ChallengeJson(s, c, me, x, 0, false, 0)).ToList());
        });
        my.MapGet("/challenges/community/{id}", (HttpContext c, int id, int? difficulty, int? maxResults, bool? followingOnly) =>
        {
            lock (s)
                return s.Challenges.FirstOrDefault(x => x.Id == id) is { } x
                    ? Results.Json(ChallengeJson(s, c, Me(s, c), x, difficulty ?? 0, followingOnly == true, maxResults))
                    : Results.NotFound();
        });

        // Completion challenges (type 2) are joined; progress then counts the workouts saved after joining.
        my.MapPut("/challenges/community/{id}/join", (HttpContext c, int id) =>
        {
            var me = Me(s, c);
            lock (s)
            {
                var x = s.Challenges.FirstOrDefault(x => x.Id == id && x.ChallengeTypeId == 2 && x.StartAt <= DateTime.UtcNow && DateTime.UtcNow < x.EndAt);
                if (x == null) return Results.NotFound();
                if (!Entries(s, me, x).Any())
                {
                    s.Db.Entries.Add(new Entry { Id = s.NextId(), Challenge = id, Uuid = me.Uuid, JoinedAt = DateTime.UtcNow });
                    s.Save();
                }
                return Results.Json(ChallengeJson(s, c, me, x, 0, false, 0));
            }
        });

        // Round challenges (type 1): one of the user's workouts for each of the round's content completes a round; its score is their sum.
        my.MapPut("/challenges/community/{id}/complete", (HttpContext c, int id, RoundIn r) =>
        {
            var me = Me(s, c);
            lock (s)
            {
                var x = s.Challenges.FirstOrDefault(x => x.Id == id && x.ChallengeTypeId == 1 && x.StartAt <= DateTime.UtcNow && DateTime.UtcNow < x.EndAt);
                var ws = r?.Workouts?.Select(id => s.WorkoutById(id)).ToList();
                if (x == null || ws == null || ws.Any(w => w?.Uuid != me.Uuid || w.At < x.StartAt) || !x.Content.Order().SequenceEqual(ws.Select(w => w.ContentId).Order()))
                    return Results.NotFound();
                var now = DateTime.UtcNow;
                var entry = new Entry { Id = s.NextId(), Challenge = id, Uuid = me.Uuid, Difficulty = ws.Min(w => w.Difficulty), JoinedAt = now, CompletedAt = now, Score = ws.Sum(w => w.Score), Workouts = ws.Select(w => w.Id).ToList() };
                s.Db.Entries.Add(entry);
                s.Save();
                return Results.Json(ChallengeJson(s, c, me, x, entry.Difficulty, false, 0));
            }
        });
    }

    static IEnumerable<Entry> Entries(Store s, User u, Challenge x) => s.Db.Entries.Where(e => e.Uuid == u.Uuid && e.Challenge == x.Id).OrderByDescending(e => e.Score);

    /// <summary>A completion entry's progress: for each requirement of the criteria, achieved / needed; the least of them.</summary>
    static (int Percent, List<Workout> Counted) Progress(Store s, Challenge x, Entry e)
    {
        if (x.ChallengeTypeId == 1) return (100, e.Workouts.Select(id => s.WorkoutById(id)).ToList());
        var k = x.Criteria;
        int? Int(string key) => (int?)k[key];
        var included = new Dictionary<string, string> { ["quickplay"] = "Quickplay", ["trainer"] = "Trainer", ["sparring"] = "Sparring", ["freestyle"] = "Freestyle", ["build_and_restore"] = "Strength" };
        var ws = s.WorkoutsOf(e.Uuid).Where(w => w.At >= e.JoinedAt && w.At < x.EndAt && included.TryGetValue(w.Kind, out var n) && ((bool?)k["include" + n] ?? false)
            && w.PlayTime >= (Int("minPerWorkoutTime") ?? 0) && w.PlayTime <= (Int("maxPerWorkoutTime") ?? int.MaxValue)
            && w.Score >= (Int("minPerWorkoutScore") ?? 0) && w.Percent >= (Int("minPerWorkoutPercentComplete") ?? 0)).OrderBy(w => w.At).ToList();
        var needs = new List<(int?, double)>
        {
            (Int("totalWorkoutCount"), ws.Count), (Int("totalWorkoutTime"), ws.Sum(w => w.PlayTime)), (Int("totalPunchesThrown"), ws.Sum(w => w.Punches)),
            (Int("totalPunchesHit"), ws.Sum(w => w.Hit)), (Int("totalCaloriesBurned"), ws.Sum(w => w.Calories ?? 0)),
        };
        needs.AddRange(included.Select(p => (Int($"min{p.Value}Count"), (double)ws.Count(w => w.Kind == p.Key))));
        var ratio = needs.Where(n => n.Item1 > 0).Select(n => Math.Min(1, n.Item2 / n.Item1.Value)).DefaultIfEmpty(0).Min();
        return ((int)(ratio * 100), ws);
    }

    public static object ChallengeJson(Store s, HttpContext c, User me, Challenge x, int difficulty, bool followingOnly, int? maxResults)
    {
        var criteria = (JsonObject)x.Criteria.DeepClone();
        criteria["id"] = x.Id;
        criteria["challenge_id"] = x.Id;
        var results = Entries(s, me, x).ToList().Select(e =>
        {
            var (percent, counted) = Progress(s, x, e);
            if (percent >= 100 && e.CompletedAt == null)
            {
                e.CompletedAt = counted[^1].At;
                s.Save();
            }
            var status = e.CompletedAt != null ? new { id = 2, name = "COMPLETED" } : new { id = 1, name = "IN_PROGRESS" };
            return new
            {
                id = e.Id, challengeId = x.Id, participantId = me.Id, statusId = status.id, status, createdAt = e.JoinedAt, updatedAt = e.CompletedAt ?? e.JoinedAt,
                joinedAt = e.JoinedAt, expiredAt = (DateTime?)null, completedAt = e.CompletedAt, score = e.Score, percentComplete = percent,
                Workouts = counted.Where(w => w != null).Select(w => WorkoutJson(s, c, w)).ToList(),
            };
        }).ToList();
        return new
        {
            id = x.Id, challengeTypeId = x.ChallengeTypeId, challengeType = new { id = x.ChallengeTypeId, name = x.TypeName }, startAt = x.StartAt, endAt = x.EndAt,
            name = x.Name, description = x.Description, overviewImageUrl = Url(c, $"/media/images/challenge{x.Id}.png"),
            detailImageUrl = Url(c, $"/media/images/challenge{x.Id}-detail.png"), criteria,
            content = x.Content.Select(s.ItemById).Select(i => new { id = i.Id, imageUrl = Url(c, $"/media/images/{i.Id}.png"), displayName = i.Name }),
            results,
            leaderboard = x.ChallengeTypeId != 1 ? new List<object>() : Leaderboard(s, c, me, s.Db.Entries.Where(e => e.Challenge == x.Id && e.Difficulty == difficulty).Select(e => (e.Uuid, e.Score)), followingOnly, maxResults),
        };
    }

    /// <summary>One catalogue item as the app's list of its type reads it (a superset of the per-type fields).</summary>
    static object ItemJson(Store s, HttpContext c, User me, Item i)
    {
        var played = s.WorkoutsOf(me.Uuid).Where(w => w.ContentId == i.Id).Select(w => (DateTime?)w.At).Max();
        var person = s.Cat.People.GetValueOrDefault(i.By.ToString());
        var image = Url(c, $"/media/images/{i.Id}.png");
        var video = i.IsSong ? null : Url(c, $"/media/video/{i.Id}.mp4");
        var notes = i.Levels?[0];
        return new
        {
            id = i.Id, itemId = i.ItemId, displayName = i.Name, description = i.Description, equipment = i.Equipment, music = i.Music,
            status = "PUBLISHED", contentStatus = "PUBLISHED", imageUrl = image, coverArtUrl = image, url = video, videoUrl = video,
            artist = i.IsSong ? new { id = i.By, name = person } : (object)person, trainerName = person, trainerId = i.By,
            lengthInSeconds = i.Length, lengthInHits = notes?.Count ?? 0, difficulty = i.Intensity, maxDifficulty = i.IsSong ? i.Levels.Count - 1 : (int?)null,
            sha1Lava = i.IsSong ? i.Sha1 : null, sha1Midi = i.IsSong ? null : i.Sha1, sha1Image = Sha1Png, sha1Artwork = Sha1Png,
            genres = i.Genres, isPremium = i.Premium, userHasPlayed = played != null, userLastPlayed = played, publishedDate = i.Published,
            // Stretches of more than 3 s without notes (classes and sparring only).
            gaps = i.Type is "trainers" or "sparring" && notes != null
                ? notes.Zip(notes.Skip(1)).Where(p => p.Second.Time - p.First.Time > 3000).Select(p => new { LastPunch = p.First.Time, NextPunch = p.Second.Time }).ToList()
                : null,
        };
    }

    static readonly string Sha1Png = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Media.BlankPng)).ToLowerInvariant();
}
