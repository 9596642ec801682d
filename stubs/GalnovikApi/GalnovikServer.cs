// Stand-in for the app's REST backend (which can't be had): a small working server on 127.0.0.1.
// Start (used by Program.cs and by tests in-process), authentication, and the shapes shared by the routes.
using System.Net;
using System.Text.Json.Serialization;

namespace GalnovikApi;

public static class GalnovikServer
{
    /// <summary>Base path of the app's API; GALNOVIK_API_URL = http://127.0.0.1:PORT + Base.</summary>
    public const string Base = "/2021_09/api";

    /// <summary>Starts the server on url (127.0.0.1 only; port 0 picks a free one, read it from app.Urls).
    /// dataDir: where db.json persists (null = in memory only). testHooks: enables SetPremium, SetAppVersion and
    /// ExpireAccessTokens, for tests only.</summary>
    public static WebApplication Start(string url = "http://127.0.0.1:5080", string dataDir = null, bool testHooks = false)
    {
        if (!IPAddress.TryParse(new Uri(url).Host, out var ip) || !ip.Equals(IPAddress.Loopback))
            throw new ArgumentException("The server listens on 127.0.0.1 only.", nameof(url));
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.NumberHandling |= JsonNumberHandling.AllowNamedFloatingPointLiterals);
        var store = new Store(dataDir, testHooks);
        builder.Services.AddSingleton(store);
        var app = builder.Build();

        Media.MapRoutes(app, store);
        var api = app.MapGroup(Base);
        AccountRoutes.MapAuth(api, store);
        // Everything else needs a valid access token; 401 sends the app through its refresh path.
        var my = app.MapGroup(Base).AddEndpointFilter(async (ctx, next) => Me(store, ctx.HttpContext) == null ? Results.Unauthorized() : await next(ctx));
        AccountRoutes.Map(my, store);
        WorkoutRoutes.Map(my, store);
        ContentRoutes.Map(my, store);
        app.Start();
        return app;
    }

    /// <summary>Test hook: grants or takes back a user's membership. Only on a server started with testHooks.</summary>
    public static void SetPremium(WebApplication app, string email, bool premium)
    {
        var s = app.Services.GetRequiredService<Store>();
        if (!s.TestHooks) throw new InvalidOperationException("Membership is billing: only a server started with testHooks may change it.");
        lock (s)
        {
            s.UserByEmail(email).Premium = premium;
            s.Save();
        }
    }

    /// <summary>Test hook: the app version the config names as current (Android and iOS, e.g. "2_0_0 (1)");
    /// an older app asks its user to update. Only on a server started with testHooks.</summary>
    public static void SetAppVersion(WebApplication app, string version)
    {
        var s = app.Services.GetRequiredService<Store>();
        if (!s.TestHooks) throw new InvalidOperationException("Only a server started with testHooks may change its config.");
        lock (s)
        {
            s.Config["appVersionAndroid"] = version;
            s.Config["appVersionIos"] = version;
        }
    }

    /// <summary>Test hook: the user's access tokens expire, so the app's next call is refused (401) and it
    /// refreshes. Only on a server started with testHooks.</summary>
    public static void ExpireAccessTokens(WebApplication app, string email)
    {
        var s = app.Services.GetRequiredService<Store>();
        if (!s.TestHooks) throw new InvalidOperationException("Only a server started with testHooks may end sessions.");
        lock (s)
        {
            var uuid = s.UserByEmail(email).Uuid;
            foreach (var token in s.Db.Tokens.Where(x => x.Value == uuid).Select(x => x.Key).ToList())
                s.Db.Tokens.Remove(token);
            s.Save();
        }
    }

    /// <summary>The user of the request's bearer token, or null.</summary>
    public static User Me(Store s, HttpContext c)
    {
        if (c.Items["me"] is User me) return me;
        var auth = c.Request.Headers.Authorization.ToString();
        lock (s)
            me = auth.StartsWith("Bearer ") && s.Db.Tokens.TryGetValue(auth[7..].Trim(), out var uuid) ? s.UserByUuid(uuid) : null;
        c.Items["me"] = me;
        return me;
    }

    public static string Url(HttpContext c, string path) => $"{c.Request.Scheme}://{c.Request.Host}{path}";

    public static string Picture(HttpContext c, User u) => u.Picture == null ? null : Url(c, $"/media/pictures/{u.Uuid}.png?v={u.PictureVersion}");

    public static readonly Dictionary<string, string> WorkoutTypes = new()
    {
        ["quickplay"] = "QUICKPLAY_WORKOUT", ["trainer"] = "TRAINER_WORKOUT", ["sparring"] = "SPARRING_WORKOUT",
        ["build_and_restore"] = "BUILD_AND_RESTORE", ["freestyle"] = "FREESTYLE_WORKOUT", ["mitt"] = "MITT_WORKOUT",
    };

    public static int? NoteCount(Item item, int difficulty) => item?.Levels?[Math.Min(difficulty, item.Levels.Count - 1)].Count;

    /// <summary>A saved workout as the app reads it (WorkoutResult).</summary>
    public static object WorkoutJson(Store s, HttpContext c, Workout w)
    {
        var item = s.ItemById(w.ContentId);
        return new
        {
            workoutId = w.Id, completedAt = w.CompletedAt, type = WorkoutTypes.GetValueOrDefault(w.Kind, w.Kind.ToUpperInvariant()),
            playTimeSeconds = w.PlayTime, punchesThrown = w.Punches, maxCombo = w.MaxCombo, forceRating = w.Force,
            velocity = w.Velocity, timing = w.Timing, location = w.Location, handsUp = w.HandsUp,
            socialImages = new[] { Url(c, $"/media/social/{w.Id}.png") }, contentId = w.ContentId, displayName = item?.Name,
            imageUrl = item == null ? null : Url(c, $"/media/images/{item.Id}.png"), punchesTotal = NoteCount(item, w.Difficulty),
            punchesHit = w.Hit, percent = w.Percent, score = w.Score, isPersonalBest = w.Best,
            trainerName = item == null || item.IsSong ? null : s.Cat.People.GetValueOrDefault(item.By.ToString()),
            publishedDate = item?.Published, artistName = item != null && item.IsSong ? s.Cat.People.GetValueOrDefault(item.By.ToString()) : null,
            difficulty = w.Difficulty,
        };
    }

    /// <summary>Leaderboard from (uuid, score) pairs: each user's best, highest first, ranked; followingOnly keeps me and whom I follow.</summary>
    public static List<object> Leaderboard(Store s, HttpContext c, User me, IEnumerable<(string Uuid, int Score)> scores, bool followingOnly, int? maxResults)
    {
        var rank = 0;
        return scores.Where(x => !followingOnly || x.Uuid == me.Uuid || me.Following.Contains(x.Uuid))
            .GroupBy(x => x.Uuid).Select(g => (User: s.UserByUuid(g.Key), Score: g.Max(x => x.Score)))
            .OrderByDescending(x => x.Score).Take(maxResults ?? 100)
            .Select(x => (object)new
            {
                profileDisplayName = x.User.DisplayName, imageUrl = Picture(c, x.User), uuid = x.User.Uuid, score = x.Score,
                rank = ++rank, currentUserFollows = me.Following.Contains(x.User.Uuid),
            }).ToList();
    }
}
