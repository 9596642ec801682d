// Stand-in for the app's REST backend (which can't be had): the files it serves (LAVA tracks, MIDI
// notes, MP4 placeholders, blank PNGs, firmware), generated at start from compact data, and the
// config, firmware and support-ticket routes.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GalnovikApi;

public static class Media
{
    public static readonly byte[] BlankPng = Png(64, 64);
    static readonly Dictionary<string, byte[]> firmware = new();

    /// <summary>Builds each item's notes, its download file (LAVA for songs, MIDI for video content) and its SHA1.</summary>
    public static void Build(Catalogue cat, string audioDir)
    {
        foreach (var item in cat.Items)
        {
            var ogg = item.Audio == null ? null : File.ReadAllBytes(Path.Combine(audioDir, item.Audio));
            if (ogg != null) item.Length = (int)Math.Round(OggSeconds(ogg));
            if (item.Notes == null) continue;
            item.Levels = Enumerable.Range(0, item.Notes.Levels).Select(level => Notes(item.Notes, item.Length, level)).ToList();
            var midi = Midi(item.Levels);
            item.File = ogg == null ? midi : Lava(midi, ogg);
            item.ItemId = item.Id + (ogg == null ? ".mid" : ".lava");
            item.Sha1 = Convert.ToHexString(SHA1.HashData(item.File)).ToLowerInvariant();
        }
    }

    /// <summary>From 2 s to 1 s before the end, one note per interval (Beat on level 0, shorter on higher levels), outside the rests.</summary>
    static List<(int, int)> Notes(NoteSpec spec, int lengthSeconds, int level)
    {
        var notes = new List<(int, int)>();
        var interval = spec.Beat * 2 / (level + 2);
        for (var t = 2000; t <= lengthSeconds * 1000 - 1000; t += interval)
            if (!spec.Rests.Any(r => t >= r[0] && t < r[1]))
                notes.Add((t, spec.Pads[notes.Count % spec.Pads.Count]));
        return notes;
    }

    /// <summary>Standard MIDI file, format 1: track 0 the tempo (1 tick = 1 ms), then one track per difficulty; note = 60 + pad.</summary>
    static byte[] Midi(List<List<(int Time, int Pad)>> levels)
    {
        var ms = new MemoryStream();
        void Chunk(string id, byte[] body)
        {
            ms.Write(Encoding.ASCII.GetBytes(id));
            ms.Write(BitConverter.GetBytes(body.Length).Reverse().ToArray());
            ms.Write(body);
        }
        Chunk("MThd", [0, 1, 0, (byte)(levels.Count + 1), 0x03, 0xE8]); // 1000 ticks per quarter
        Chunk("MTrk", [0, 0xFF, 0x51, 3, 0x0F, 0x42, 0x40, 0, 0xFF, 0x2F, 0]); // 60 bpm
        foreach (var notes in levels)
        {
            var track = new MemoryStream();
            var last = 0;
            void Event(int time, params byte[] data)
            {
                var delta = time - last;
                var vlq = new List<byte> { (byte)(delta & 0x7F) };
                while ((delta >>= 7) > 0) vlq.Insert(0, (byte)(0x80 | (delta & 0x7F)));
                track.Write(vlq.ToArray());
                track.Write(data);
                last = time;
            }
            foreach (var (time, pad) in notes)
            {
                Event(time, 0x90, (byte)(60 + pad), 4);   // velocity: the note's force, on the app's rating of 0–5
                Event(time + 100, 0x80, (byte)(60 + pad), 0);
            }
            Event(last, 0xFF, 0x2F, 0);
            Chunk("MTrk", track.ToArray());
        }
        return ms.ToArray();
    }

    /// <summary>"LAVA", then the MIDI part and the OGG part, each behind its int32 little-endian length.</summary>
    static byte[] Lava(byte[] midi, byte[] ogg) =>
        [.. "LAVA"u8, .. BitConverter.GetBytes(midi.Length), .. midi, .. BitConverter.GetBytes(ogg.Length), .. ogg];

    /// <summary>Length of an OGG Vorbis file: last page's granule position over the sample rate.</summary>
    static double OggSeconds(byte[] ogg)
    {
        var rate = BitConverter.ToInt32(ogg, ogg.AsSpan().IndexOf("\u0001vorbis"u8) + 12);
        return BitConverter.ToInt64(ogg, ogg.AsSpan().LastIndexOf("OggS"u8) + 6) / (double)rate;
    }

    /// <summary>An MP4 with only ftyp and moov/mvhd (version 0), whose timescale/duration give the length.</summary>
    public static byte[] Mp4(int seconds)
    {
        static byte[] Box(string type, byte[] body) => [.. BitConverter.GetBytes(body.Length + 8).Reverse(), .. Encoding.ASCII.GetBytes(type), .. body];
        static byte[] Be(params int[] values) => values.SelectMany(v => BitConverter.GetBytes(v).Reverse()).ToArray();
        var mvhd = Box("mvhd", [.. Be(0, 0, 0, 1000, seconds * 1000, 0x00010000), 0x01, 0x00, .. new byte[10],
            .. Be(0x00010000, 0, 0, 0, 0x00010000, 0, 0, 0, 0x40000000), .. new byte[24], .. Be(1)]);
        return [.. Box("ftyp", [.. "isom"u8, .. Be(0x200), .. "isommp41"u8]), .. Box("moov", mvhd)];
    }

    /// <summary>A white RGB PNG.</summary>
    static byte[] Png(int width, int height)
    {
        var raw = new byte[height * (1 + width * 3)];
        for (var i = 0; i < raw.Length; i++) raw[i] = (byte)(i % (1 + width * 3) == 0 ? 0 : 0xFF);
        var z = new MemoryStream();
        using (var zlib = new ZLibStream(z, CompressionLevel.Optimal, true)) zlib.Write(raw);
        var png = new MemoryStream();
        png.Write([0x89, .. "PNG\r\n\u001a\n"u8]);
        void Chunk(string type, byte[] data)
        {
            byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
            uint crc = 0xFFFFFFFF;
            foreach (var b in body)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            png.Write(BitConverter.GetBytes(data.Length).Reverse().ToArray());
            png.Write(body);
            png.Write(BitConverter.GetBytes(~crc).Reverse().ToArray());
        }
        Chunk("IHDR", [.. BitConverter.GetBytes(width).Reverse(), .. BitConverter.GetBytes(height).Reverse(), 8, 2, 0, 0, 0]);
        Chunk("IDAT", z.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }

    /// <summary>The firmware file of that name when it is the current head-unit bank image
    /// (lb-gen2-fw_bank{N}_{M_m_b}.bin, 24 KiB) or GO DFU package (lb-go-fw_{M.m.b}.zip with stored
    /// app.dat and app.bin entries); otherwise null.</summary>
    public static byte[] Firmware(JsonObject config, string name)
    {
        static Version V(string s) => Version.TryParse(s?.Replace('_', '.'), out var v) ? v : null;
        lock (firmware)
        {
            if (firmware.TryGetValue(name ?? "", out var cached)) return cached;
            var headUnit = name != null && name.StartsWith("lb-gen2-fw_bank") && name.EndsWith(".bin") && name.Length > 21 && char.IsDigit(name[15]) && name[16] == '_'
                && V(name[17..^4]) == V((string)config["firmwareVersion"]);
            var go = name != null && name.StartsWith("lb-go-fw_") && name.EndsWith(".zip") && V(name[9..^4]) == V((string)config["goFirmwareVersion"]);
            if (!headUnit && !go) return null;
            var bytes = new byte[headUnit ? 24 * 1024 : 16 * 1024];
            new Random(BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes(name)))).NextBytes(bytes);
            if (go)
            {
                var zip = new MemoryStream();
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    // Stored, not deflated: the app reads the init packet's stream Length, which a deflate stream lacks.
                    foreach (var (entry, data) in new[] { ("app.dat", bytes[..64]), ("app.bin", bytes[64..]) })
                        using (var s = archive.CreateEntry(entry, CompressionLevel.NoCompression).Open()) s.Write(data);
                }
                bytes = zip.ToArray();
            }
            return firmware[name] = bytes;
        }
    }

    public static void MapRoutes(WebApplication app, Store s)
    {
        app.MapGet(GalnovikServer.Base + "/config", () => Results.Json(new { config = s.Config }));
        app.MapGet(GalnovikServer.Base + "/config/firmware", (HttpContext c, string version) =>
            Firmware(s.Config, version) == null ? Results.NotFound() : Results.Json(new { url = GalnovikServer.Url(c, "/media/firmware/" + version) }));

        app.MapGet("/media/firmware/{name}", (string name) => Firmware(s.Config, name) is { } f ? Results.File(f, "application/octet-stream") : Results.NotFound());
        app.MapGet("/media/files/{itemId}", (string itemId) =>
            s.Cat.Items.FirstOrDefault(i => i.ItemId == itemId) is { } item ? Results.File(item.File, "application/octet-stream") : Results.NotFound());
        app.MapGet("/media/video/{id}.mp4", (string id) => s.ItemById(id) is { } item ? Results.File(Mp4(item.Length), "video/mp4") : Results.NotFound());
        app.MapGet("/media/images/{name}", () => Results.File(BlankPng, "image/png"));
        app.MapGet("/media/social/{id}.png", () => Results.File(BlankPng, "image/png"));
        // The avatar service (GALNOVIK_AVATAR_URL points here): a blank picture stands for the one drawn from the initials.
        app.MapGet("/media/avatar", () => Results.File(BlankPng, "image/png"));
        // The yearly recap image Home shows in December (GALNOVIK_RECAP_URL points here): a blank picture.
        app.MapGet(GalnovikServer.Base + "/profiles/recap/{year}", () => Results.File(BlankPng, "image/png"));
        app.MapGet("/media/pictures/{uuid}.png", (string uuid) =>
        {
            lock (s) return s.UserByUuid(uuid)?.Picture is { } png ? Results.File(png, "image/png") : Results.NotFound();
        });

        // Support tickets (the app posts its in-app feedback here; GALNOVIK_SUPPORT_URL points at /support/api/v2).
        app.MapPost("/support/api/v2/tickets", (JsonObject body) =>
        {
            if (body?["ticket"] is not JsonObject ticket || string.IsNullOrWhiteSpace((string)ticket["comment"]?["body"]))
                return Results.UnprocessableEntity(new { error = "RecordInvalid", description = "ticket.comment.body is required" });
            lock (s)
            {
                ticket["id"] = s.NextId();
                ticket["created_at"] = DateTime.UtcNow;
                s.Db.Tickets.Add(ticket.DeepClone());
                s.Save();
            }
            return Results.Json(new { ticket }, statusCode: 201);
        });
    }
}
