// Stand-in for the app's REST backend (which can't be had): what the server keeps (users, tokens,
// workouts, matches, challenge entries, tickets) and its read-only data (catalogue, challenges, config).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalnovikApi;

public class Db
{
    public int NextId { get; set; } = 1;
    public List<User> Users { get; set; } = new();
    public Dictionary<string, string> Tokens { get; set; } = new(); // access token -> user uuid
    public List<Workout> Workouts { get; set; } = new();
    public List<Match> Matches { get; set; } = new();
    public List<Entry> Entries { get; set; } = new();
    public List<JsonNode> Tickets { get; set; } = new();
}

public class User
{
    public int Id { get; set; }
    public string Uuid { get; set; }
    public string Email { get; set; }
    public string DisplayName { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Salt { get; set; }
    public string Hash { get; set; }
    public bool Marketing { get; set; }
    public bool Premium { get; set; }
    public DateTime Joined { get; set; }
    public List<string> Refresh { get; set; } = new();
    public List<string> Following { get; set; } = new();
    public JsonObject Answers { get; set; } = new(); // questionnaire: location, gender, dob, heightCm, weightKg, music, ...
    public string Prefs { get; set; }
    public byte[] Picture { get; set; }
    public int PictureVersion { get; set; }
}

public class Workout
{
    public int Id { get; set; }
    public string Uuid { get; set; }
    public string Kind { get; set; } // quickplay, trainer, sparring, build_and_restore, mitt, intro, freestyle
    public string ContentId { get; set; }
    public string CompletedAt { get; set; }
    public DateTime At { get; set; }
    public string DeviceType { get; set; }
    public int PlayTime { get; set; }
    public int Punches { get; set; }
    public int Hit { get; set; }
    public int Percent { get; set; }
    public int Score { get; set; }
    public int MaxCombo { get; set; }
    public int Difficulty { get; set; }
    public int? Calories { get; set; }
    public float? Force { get; set; }
    public float? Velocity { get; set; }
    public float? Timing { get; set; }
    public float? Location { get; set; }
    public float? HandsUp { get; set; }
    public bool Best { get; set; }
    public bool Hidden { get; set; }
}

public class Match
{
    public int Id { get; set; }
    public string Status { get; set; }
    public string Challenger { get; set; }
    public string Challenged { get; set; }
    public string ContentId { get; set; }
    public int Difficulty { get; set; }
    public string DeviceType { get; set; }
    public int? ChallengerWorkout { get; set; }
    public int? ChallengedWorkout { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ViewedAt { get; set; }
    public DateTime? AcceptedAt { get; set; }
    public DateTime? DeclinedAt { get; set; }
    public DateTime? ExpiredAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string Winner { get; set; }
}

/// <summary>A user's part in a community challenge: a finished round (type 1) or a join (type 2).</summary>
public class Entry
{
    public int Id { get; set; }
    public int Challenge { get; set; }
    public string Uuid { get; set; }
    public int Difficulty { get; set; }
    public DateTime JoinedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int Score { get; set; }
    public List<int> Workouts { get; set; } = new();
}

/// <summary>A catalogue item as data/catalogue.json describes it; media and hashes are built at start.</summary>
public class Item
{
    public string Id { get; set; }
    public string Type { get; set; } // songs, trainers, sparring, build_and_restore, intro, mitt
    public string Name { get; set; }
    public string Description { get; set; }
    public string Equipment { get; set; }
    public string Music { get; set; }
    public int By { get; set; } // artist / trainer id (catalogue "people")
    public List<string> Genres { get; set; } = new();
    public string Published { get; set; }
    public bool Premium { get; set; }
    public int Intensity { get; set; }
    public int Length { get; set; } // seconds; songs take the length of their audio
    public string Audio { get; set; }
    public NoteSpec Notes { get; set; }
    // built at start
    public List<List<(int Time, int Pad)>> Levels;
    public string ItemId;
    public byte[] File;
    public string Sha1;
    public bool IsSong => Type == "songs";
}

/// <summary>Notes of an item: one pad every Beat ms (faster on higher levels), cycling Pads, none in Rests.</summary>
public class NoteSpec
{
    public int Beat { get; set; } = 1000;
    public int Levels { get; set; } = 1;
    public List<int> Pads { get; set; } = new();
    public List<int[]> Rests { get; set; } = new();
}

public class Catalogue
{
    public Dictionary<string, string> People { get; set; } = new();
    public List<Item> Items { get; set; } = new();
}

public class Challenge
{
    public int Id { get; set; }
    public int ChallengeTypeId { get; set; } // 1 round, 2 completion
    public string TypeName { get; set; }
    public int StartDays { get; set; } // relative to today (UTC)
    public int EndDays { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public List<string> Content { get; set; } = new();
    public JsonObject Criteria { get; set; } = new();
    public DateTime StartAt => DateTime.UtcNow.Date.AddDays(StartDays);
    public DateTime EndAt => DateTime.UtcNow.Date.AddDays(EndDays);
}

/// <summary>The server's state: stored data (persisted to db.json in the data folder when one is given) and its read-only data.</summary>
public class Store
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public readonly Db Db;
    public readonly Catalogue Cat;
    public readonly List<Challenge> Challenges;
    public readonly JsonObject Config;
    public readonly bool TestHooks;
    readonly string file;

    public Store(string dataDir, bool testHooks)
    {
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        T Read<T>(string name) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(data, name)), Json);
        Cat = Read<Catalogue>("catalogue.json");
        Challenges = Read<List<Challenge>>("challenges.json");
        Config = Read<JsonObject>("config.json");
        Media.Build(Cat, Path.Combine(data, "audio"));
        TestHooks = testHooks;
        if (!string.IsNullOrEmpty(dataDir))
        {
            Directory.CreateDirectory(dataDir);
            file = Path.Combine(dataDir, "db.json");
        }
        Db = file != null && File.Exists(file) ? JsonSerializer.Deserialize<Db>(File.ReadAllText(file), Json) : new Db();
    }

    public void Save()
    {
        if (file == null) return;
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(Db, Json));
        File.Move(file + ".tmp", file, true);
    }

    public int NextId() => Db.NextId++;
    public User UserByUuid(string uuid) => Db.Users.FirstOrDefault(u => u.Uuid == uuid);
    public User UserByEmail(string email) => Db.Users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));
    public Item ItemById(string id) => Cat.Items.FirstOrDefault(i => i.Id == id);
    public Workout WorkoutById(int? id) => Db.Workouts.FirstOrDefault(w => w.Id == id);
    public IEnumerable<Workout> WorkoutsOf(string uuid) => Db.Workouts.Where(w => w.Uuid == uuid);

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public static string HashPassword(string password, string salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(salt), 50_000, HashAlgorithmName.SHA256, 32));
}
