using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Cross_platform.Server.Database;

/// <summary>One member of a guild. The leader is added first.</summary>
public sealed class GuildMember
{
    public string CharacterId { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>
/// A guild. One JSON file per guild, under <c>data/guilds/</c>, named by id (a guild's name
/// is free text and may not be a safe file name; the id is a guid).
/// </summary>
public sealed class GuildModel
{
    /// <summary>
    /// A guid, also used as the file name.
    /// </summary>
    public string GuildId { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string LeaderCharacterId { get; set; } = "";

    /// <summary>Members, leader first.</summary>
    public List<GuildMember> Members { get; set; } = new();

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>The guild file store. In-memory name index so "is this
/// name taken" doesn't touch disk; one lock guards it, since the store is called from many threads.</summary>
public sealed class GuildDatabase : IGuildStore
{
    /// <summary>A guild's member cap.</summary>
    public const int MaxMembers = 40;

    private readonly string _dir;
    /// <summary>
    /// Guild name to id, ignoring case.
    /// </summary>
    private readonly Dictionary<string, string> _nameIndex = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public GuildDatabase(string dataDirectory)
    {
        _dir = Path.Combine(dataDirectory, "guilds");
        Directory.CreateDirectory(_dir);
        foreach (string file in Directory.GetFiles(_dir, "*.json"))
        {
            try
            {
                GuildModel g = ReadJson<GuildModel>(file);
                // If two files carry the same name, the file read later takes the index entry.
                if (g != null) { _nameIndex[g.Name] = g.GuildId; }
            }
            catch { /* skip a corrupt file rather than refuse to start */ }
        }
        Console.WriteLine($"[DB] Loaded {_nameIndex.Count} guilds from disk.");
    }

    /// <summary>Whether a name is already taken. Case-insensitive, per the index's comparer.</summary>
    public bool NameTaken(string name) { lock (_gate) { return _nameIndex.ContainsKey(name); } }

    /// <summary>A guild by id, or null.</summary>
    public GuildModel Get(string guildId)
    {
        // An empty id returns null without touching disk.
        if (guildId.Length == 0) { return null; }
        return ReadJson<GuildModel>(PathFor(guildId));
    }

    /// <summary>Found a new guild with the leader as its first member. Returns the new guild,
    /// or null when the name is taken.</summary>
    public GuildModel Create(string name, string leaderCharId, string leaderName)
    {
        var g = new GuildModel { Name = name, LeaderCharacterId = leaderCharId };
        g.Members.Add(new GuildMember { CharacterId = leaderCharId, Name = leaderName });
        // Checked and saved under one lock, so two creates can't both win the name.
        lock (_gate)
        {
            if (NameTaken(name)) { return null; }
            Save(g);
        }
        return g;
    }

    public void Save(GuildModel g)
    {
        lock (_gate)
        {
            WriteJson(PathFor(g.GuildId), g);
            // The index is updated only after the file write returns.
            _nameIndex[g.Name] = g.GuildId;
        }
    }

    public void Delete(string guildId)
    {
        lock (_gate)
        {
            GuildModel g = Get(guildId);
            // The name leaves the index only if the file could still be read, and only once it is
            // gone: a file that can't be deleted keeps its name, as it will after a restart.
            try { File.Delete(PathFor(guildId)); } catch { return; }
            if (g != null) { _nameIndex.Remove(g.Name); }
        }
    }

    public IEnumerable<GuildModel> All()
    {
        // Copies the ids first, so a Delete during enumeration doesn't break the loop.
        List<string> ids;
        lock (_gate) { ids = new List<string>(_nameIndex.Values); }
        foreach (string id in ids)
        {
            GuildModel g = Get(id);
            if (g != null) { yield return g; }
        }
    }

    private string PathFor(string id) => Path.Combine(_dir, id + ".json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static T ReadJson<T>(string path) where T : class
    {
        if (!File.Exists(path)) { return null; }
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions); }
        catch (Exception ex) { Console.WriteLine($"[DB] Error reading {path}: {ex.Message}"); return null; }
    }

    private static void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        AtomicFile.Write(path, JsonSerializer.Serialize(value, JsonOptions));
    }
}
