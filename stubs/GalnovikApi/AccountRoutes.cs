// Stand-in for the app's REST backend (which can't be had): sign-up, login, tokens, membership status,
// profiles, follows, profile pictures, preferences, calendar and metrics.
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using static GalnovikApi.GalnovikServer;

namespace GalnovikApi;

public record Creds(string Email, string Password, string RefreshToken, string DisplayName, string FirstName, string LastName, bool AcceptsMarketing);

public static class AccountRoutes
{
    const string InvalidName = "Display name is invalid";

    static bool ValidName(string name) => name != null && Regex.IsMatch(name, "^[A-Za-z0-9._-]{3,15}$");

    static bool NameTaken(Store s, string name, User except) =>
        s.Db.Users.Any(u => u != except && string.Equals(u.DisplayName, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>auth/*: never 401/403 (the app would refresh in a loop); rejections are 400 with the app's error envelopes.</summary>
    public static void MapAuth(RouteGroupBuilder api, Store s)
    {
        api.MapPost("/auth/signup", (Creds r) =>
        {
            lock (s)
            {
                var email = r.Email?.Trim();
                var valid = false;
                try { valid = !string.IsNullOrEmpty(email) && !email.Contains(' ') && new MailAddress(email).Address == email && email.Contains('.'); } catch (FormatException) { }
                var password = r.Password ?? "";
                var kinds = new[] { "[a-z]", "[A-Z]", "[0-9]", "[^a-zA-Z0-9]" }.Count(k => Regex.IsMatch(password, k));
                var error = new JsonObject();
                if (password.Length < 8 || kinds < 3) error["password"] = "Password is too weak";
                if (!ValidName(r.DisplayName)) error["displayName"] = InvalidName;
                else if (NameTaken(s, r.DisplayName, null)) error["displayName"] = "Display name is already taken";
                if (!valid) error["email"] = "Email is invalid";
                else if (s.UserByEmail(email) != null) error["email"] = $"There is already a profile with the email {email}.";
                if (error.Count > 0)
                {
                    error["error"] = "Sign up failed";
                    return Results.BadRequest(new { status = "error", error });
                }
                var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
                var user = new User
                {
                    Id = s.NextId(), Uuid = Guid.NewGuid().ToString(), Email = email, DisplayName = r.DisplayName, FirstName = r.FirstName,
                    LastName = r.LastName, Marketing = r.AcceptsMarketing, Salt = salt, Hash = Store.HashPassword(password, salt), Joined = DateTime.UtcNow,
                };
                user.Refresh.Add(Store.NewToken());
                s.Db.Users.Add(user);
                s.Save();
                return Results.Json(new { refresh = user.Refresh[^1] });
            }
        });

        api.MapPost("/auth/login", (Creds r) =>
        {
            lock (s)
            {
                var user = s.UserByEmail(r.Email);
                if (user == null)
                    return Results.BadRequest(new { error = new { error = "Login failed", email = "No profile with this email" } });
                if (r.Password == null || !CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(Store.HashPassword(r.Password, user.Salt)), Convert.FromBase64String(user.Hash)))
                    return Results.BadRequest(new { error = new { error = "Login failed", password = "Wrong password" } });
                user.Refresh.Add(Store.NewToken());
                s.Save();
                return Results.Json(new { refresh = user.Refresh[^1] });
            }
        });

        // Only a refresh token this server issued to that e-mail works; otherwise 200 with an empty
        // accessToken, which the app reads as "the saved profile no longer signs in".
        api.MapPost("/auth/refresh", (HttpContext c, Creds r) =>
        {
            lock (s)
            {
                var user = s.UserByEmail(r.Email);
                if (user == null || r.RefreshToken == null || !user.Refresh.Contains(r.RefreshToken))
                    return Results.Json(new { accessToken = "" });
                var token = Store.NewToken();
                s.Db.Tokens[token] = user.Uuid;
                s.Save();
                return Results.Json(new
                {
                    displayName = user.DisplayName, accessToken = token, firstName = user.FirstName, lastName = user.LastName, isTrainer = false,
                    uuid = user.Uuid, isPremium = user.Premium, profileImage = Picture(c, user), enableGo = (bool?)s.Config["enableGo"] ?? false,
                });
            }
        });

        // A known e-mail gets the reset; an unknown one is a 404 (not 400, which the app would park as a form error).
        api.MapPost("/auth/reset", (Creds r) =>
        {
            lock (s)
                return s.UserByEmail(r.Email) == null
                    ? Results.NotFound(new { error = new { email = "No profile with this email" } })
                    : Results.Json(new { message = "A reset link has been sent" });
        });
    }

    public static void Map(RouteGroupBuilder my, Store s)
    {
        // Membership is billing: no device is premium here, and a user only when a test's own hook said so.
        my.MapPost("/status", (HttpContext c) =>
        {
            var me = Me(s, c);
            return Results.Json(new
            {
                device = new { isPremium = false, type = "device", status = "inactive" },
                user = new { isPremium = me.Premium, type = "user", status = me.Premium ? "active" : "inactive" },
            });
        });

        my.MapGet("/profiles", (HttpContext c) =>
        {
            var me = Me(s, c);
            lock (s)
            {
                var answers = (JsonObject)me.Answers.DeepClone();
                answers["displayName"] = me.DisplayName;
                answers["firstName"] = me.FirstName;
                answers["lastName"] = me.LastName;
                answers["hasProfileImage"] = me.Picture != null;
                return Results.Json(answers);
            }
        });

        my.MapPut("/profiles", (HttpContext c, JsonObject info) =>
        {
            var me = Me(s, c);
            lock (s)
            {
                var name = (string)info["displayName"];
                if (!ValidName(name))
                    return Results.BadRequest(new { status = "error", error = new { DisplayName = InvalidName } });
                if (NameTaken(s, name, me))
                    return Results.BadRequest(new { status = "error", error = new { DisplayName = "Display name is already taken" } });
                me.DisplayName = name;
                me.FirstName = (string)info["firstName"] ?? me.FirstName;
                me.LastName = (string)info["lastName"] ?? me.LastName;
                foreach (var key in new[] { "location", "gender", "dob", "heightCm", "weightKg", "music", "boxingExperience", "usePlan", "goals", "lbStatus" })
                    me.Answers[key] = info[key]?.DeepClone();
                s.Save();
                return Results.Json(new { status = "success" });
            }
        });

        my.MapGet("/profiles/search", (HttpContext c, string displayName) =>
        {
            var me = Me(s, c);
            lock (s)
                return Results.Json(s.Db.Users.Where(u => u != me && !string.IsNullOrWhiteSpace(displayName) && u.DisplayName.Contains(displayName.Trim(), StringComparison.OrdinalIgnoreCase))
                    .OrderBy(u => u.DisplayName).Take(50)
                    .Select(u => new { displayName = u.DisplayName, imageUrl = Picture(c, u), uuid = u.Uuid, alsoFollows = u.Following.Contains(me.Uuid), currentUserFollows = me.Following.Contains(u.Uuid) }).ToList());
        });

        my.MapGet("/profiles/follow", (HttpContext c) => { lock (s) return Results.Json(Follows(s, c, Me(s, c))); });
        foreach (var follow in new[] { true, false })
            my.MapPut(follow ? "/profiles/follow/{uuid}" : "/profiles/unfollow/{uuid}", (HttpContext c, string uuid) =>
            {
                var me = Me(s, c);
                lock (s)
                {
                    if (s.UserByUuid(uuid) == null || uuid == me.Uuid) return Results.NotFound();
                    me.Following.Remove(uuid);
                    if (follow) me.Following.Add(uuid);
                    s.Save();
                    return Results.Json(Follows(s, c, me));
                }
            });

        // The app sends multipart/mixed with one image/png part (no field name).
        my.MapPut("/profiles/picture", async (HttpContext c) =>
        {
            var me = Me(s, c);
            byte[] png = null;
            if (MediaTypeHeaderValue.TryParse(c.Request.ContentType, out var type) && type.MediaType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                var section = await new MultipartReader(HeaderUtilities.RemoveQuotes(type.Boundary).Value, c.Request.Body).ReadNextSectionAsync();
                var data = new MemoryStream();
                if (section != null) await section.Body.CopyToAsync(data);
                png = data.ToArray();
            }
            if (png == null || png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(Media.BlankPng.AsSpan(0, 8)))
                return Results.Json(new { success = false, message = "Expected one PNG image" });
            lock (s)
            {
                me.Picture = png;
                me.PictureVersion++;
                s.Save();
                return Results.Json(new { success = true, message = "Profile picture updated", profileImageUrl = Picture(c, me) });
            }
        });

        // The app's settings file, kept as an opaque blob (last write wins); {} until one is stored.
        my.MapGet("/profiles/preferences", (HttpContext c) => Results.Text(Me(s, c).Prefs ?? "{}", "application/json"));
        my.MapPut("/profiles/preferences", async (HttpContext c) =>
        {
            var body = await new StreamReader(c.Request.Body).ReadToEndAsync();
            if (JsonNode.Parse(body) is not JsonObject) return Results.UnprocessableEntity();
            lock (s)
            {
                Me(s, c).Prefs = body;
                s.Save();
            }
            return Results.Json(new { status = "success" });
        });

        my.MapGet("/profiles/calendar", (HttpContext c, DateTime? start, DateTime? end) =>
        {
            lock (s)
                return Results.Json(s.WorkoutsOf(Me(s, c).Uuid).Where(w => (start == null || w.At.Date >= start) && (end == null || w.At.Date <= end))
                    .Select(w => w.At.ToString("yyyy-MM-dd")).Distinct().Order().ToList());
        });

        my.MapGet("/profiles/{uuid}/metrics", (HttpContext c, string uuid) =>
        {
            lock (s) return s.UserByUuid(uuid) is { } u ? Results.Json(Metrics(s, u)) : Results.NotFound();
        });

        my.MapGet("/profiles/{uuid}", (HttpContext c, string uuid) =>
        {
            var me = Me(s, c);
            lock (s)
            {
                var u = s.UserByUuid(uuid);
                if (u == null) return Results.NotFound();
                var ws = s.WorkoutsOf(u.Uuid).Where(w => w.Kind != "intro").ToList();
                var items = ws.Select(w => s.ItemById(w.ContentId)).Where(i => i != null).ToList();
                var matches = s.Db.Matches.Where(m => m.Status == "COMPLETED" && (u == me ? m.Challenger == me.Uuid || m.Challenged == me.Uuid
                    : (m.Challenger == me.Uuid && m.Challenged == u.Uuid) || (m.Challenger == u.Uuid && m.Challenged == me.Uuid))).ToList();
                var activities = ws.GroupBy(w => w.Kind).Where(g => WorkoutTypes.ContainsKey(g.Key))
                    .Select(g => new { name = WorkoutTypes[g.Key], total = g.Sum(w => w.Punches) }).OrderByDescending(a => a.total).ToList();
                var a = u.Answers;
                return Results.Json(new
                {
                    userInfo = new
                    {
                        id = u.Id, uuid = u.Uuid, displayName = u.DisplayName, firstName = u.FirstName, lastName = u.LastName,
                        email = u == me ? u.Email : null, joinedDate = u.Joined, location = (string)a["location"], profileImage = Picture(c, u),
                        gender = (string)a["gender"], dob = string.IsNullOrEmpty((string)a["dob"]) ? null : a["dob"], heightCm = a["heightCm"],
                        weightKg = a["weightKg"], isPremium = u.Premium,
                    },
                    privacySettings = new
                    {
                        id = u.Id, uuid = u.Uuid, realName = 4, email = 1, profileImage = 4, location = 4, gender = 1, dob = 1, height = 1, weight = 1,
                        performanceMetrics = 4, following = 4, followedBy = 4, favorites = 4, mostPlayed = 4,
                    },
                    followLists = Follows(s, c, u),
                    metrics = Metrics(s, u),
                    challenges = new
                    {
                        theirWins = u == me ? 0 : matches.Count(m => m.Winner == u.Uuid),
                        myWins = matches.Count(m => m.Winner == me.Uuid),
                        totalWins = s.Db.Matches.Count(m => m.Winner == u.Uuid),
                        challenges = matches.Select(m => WorkoutRoutes.MatchJson(s, c, m)).ToList(),
                        communityChallenges = s.Db.Entries.Where(e => e.Uuid == u.Uuid).Select(e => e.Challenge).Distinct()
                            .Select(id => ContentRoutes.ChallengeJson(s, c, u, s.Challenges.First(x => x.Id == id), 0, false, 0)).ToList(),
                    },
                    mostPlayedGenres = items.SelectMany(i => i.Genres).GroupBy(g => g).Select(g => new { name = g.Key, total = g.Count() }).OrderByDescending(g => g.total).ToList(),
                    mostPlayedTrainers = items.Where(i => !i.IsSong).GroupBy(i => i.By)
                        .Select(g => new { id = g.Key, name = s.Cat.People.GetValueOrDefault(g.Key.ToString()), total = g.Count() }).OrderByDescending(t => t.total).ToList(),
                    topActivities = activities.Count == 0 ? null : activities, // the app reads [0] of a non-null list
                });
            }
        });
    }

    static object Follows(Store s, HttpContext c, User u) => new
    {
        Following = u.Following.Select(s.UserByUuid).Where(f => f != null)
            .Select(f => new { displayName = f.DisplayName, imageUrl = Picture(c, f), uuid = f.Uuid, alsoFollows = f.Following.Contains(u.Uuid) }).ToList(),
        FollowedBy = s.Db.Users.Where(f => f.Following.Contains(u.Uuid))
            .Select(f => new { displayName = f.DisplayName, imageUrl = Picture(c, f), uuid = f.Uuid, alsoFollows = u.Following.Contains(f.Uuid) }).ToList(),
    };

    /// <summary>The user's metrics, computed from their saved workouts.</summary>
    public static Dictionary<string, object> Metrics(Store s, User u)
    {
        var now = DateTime.UtcNow;
        var ws = s.WorkoutsOf(u.Uuid).Where(w => w.Kind != "intro").ToList();
        static string Clock(double seconds)
        {
            var t = TimeSpan.FromSeconds(Math.Abs(seconds));
            return (seconds < 0 ? "-" : "") + (t.Hours + t.Days * 24 > 0 ? $"{t.Hours + t.Days * 24}h {t.Minutes}m" : $"{t.Minutes}m");
        }
        static float Change(double now, double before) => before == 0 ? 0 : (float)((now - before) / before);
        // Longest and current run of consecutive day (or week) numbers.
        static (int, int) Runs(IEnumerable<int> numbers, int today)
        {
            var set = numbers.ToHashSet();
            var longest = set.Select(n => set.Contains(n - 1) ? 0 : Enumerable.Range(n, 100000).TakeWhile(set.Contains).Count()).DefaultIfEmpty(0).Max();
            var from = set.Contains(today) ? today : today - 1;
            return (longest, Enumerable.Range(0, 100000).TakeWhile(i => set.Contains(from - i)).Count());
        }
        static int Day(DateTime d) => (int)(d.Date - DateTime.UnixEpoch).TotalDays;
        var day = Day(now);
        var days = ws.Select(w => Day(w.At)).ToList();
        var (longestDaily, currentDaily) = Runs(days, day);
        var (longestWeekly, currentWeekly) = Runs(days.Select(d => (d + 3) / 7), (day + 3) / 7); // weeks from Monday
        var totals = s.Db.Users.Select(x => (x.Uuid, Score: s.WorkoutsOf(x.Uuid).Sum(w => w.Score))).OrderByDescending(x => x.Score).ToList();
        var m = new Dictionary<string, object>
        {
            ["totalPunchesThrown"] = ws.Sum(w => w.Punches),
            ["punchesThrownThisWeek"] = ws.Where(w => (Day(w.At) + 3) / 7 == (day + 3) / 7).Sum(w => w.Punches),
            ["punchesThrownToday"] = ws.Where(w => w.At.Date == now.Date).Sum(w => w.Punches),
            ["lifetimeScore"] = ws.Sum(w => w.Score),
            ["avgTimePerWorkout"] = Clock(ws.Count == 0 ? 0 : ws.Average(w => w.PlayTime)),
            ["longestWeeklyStreak"] = longestWeekly, ["longestDailyStreak"] = longestDaily,
            ["currentWeeklyStreak"] = currentWeekly, ["currentDailyStreak"] = currentDaily,
            ["topTenLeaderboards"] = ws.Where(w => w.ContentId != null).Select(w => w.ContentId).Distinct().Count(id =>
                s.Db.Workouts.Where(w => w.ContentId == id).GroupBy(w => w.Uuid).Select(g => (g.Key, g.Max(w => w.Score)))
                    .OrderByDescending(x => x.Item2).Take(10).Any(x => x.Key == u.Uuid)),
            ["globalRank"] = $"#{totals.FindIndex(x => x.Uuid == u.Uuid) + 1}",
        };
        foreach (var (name, n) in new[] { ("SevenDays", 7), ("ThirtyDays", 30), ("NinetyDays", 90) })
        {
            var cur = ws.Where(w => w.At > now.AddDays(-n)).ToList();
            var prev = ws.Where(w => w.At <= now.AddDays(-n) && w.At > now.AddDays(-2 * n)).ToList();
            static float? Avg(List<Workout> list, Func<Workout, float?> f) => list.Select(f).Average();
            static float Hits(List<Workout> list) => list.Sum(w => w.Punches) == 0 ? 0 : (float)list.Sum(w => w.Hit) / list.Sum(w => w.Punches);
            m["caloriesBurned" + name] = cur.Sum(w => w.Calories ?? 0);
            m[$"caloriesBurned{name}Change"] = cur.Sum(w => w.Calories ?? 0) - prev.Sum(w => w.Calories ?? 0);
            m["activitiesCompleted" + name] = cur.Count;
            m[$"activitiesCompleted{name}Change"] = cur.Count - prev.Count;
            m["activeTime" + name] = Clock(cur.Sum(w => w.PlayTime));
            m[$"activeTime{name}Change"] = Clock(cur.Sum(w => w.PlayTime) - prev.Sum(w => w.PlayTime));
            m["totalPunches" + name] = cur.Sum(w => w.Punches);
            m[$"totalPunches{name}ChangePercent"] = Change(cur.Sum(w => w.Punches), prev.Sum(w => w.Punches));
            m[$"goodHits{name}Percent"] = Hits(cur);
            m[$"goodHits{name}ChangePercent"] = Change(Hits(cur), Hits(prev));
            foreach (var (metric, f) in new (string, Func<Workout, float?>)[] { ("Force", w => w.Force), ("Velocity", w => w.Velocity), ("Timing", w => w.Timing), ("HandsUp", w => w.HandsUp), ("Location", w => w.Location) })
            {
                var value = Avg(cur, f);
                m[$"avg{metric}{name}"] = metric == "Force" ? value ?? 0 : value;
                m[$"avg{metric}{name}ChangePercent"] = metric == "Force" || value != null ? Change(value ?? 0, Avg(prev, f) ?? 0) : null;
            }
        }
        return m;
    }
}
