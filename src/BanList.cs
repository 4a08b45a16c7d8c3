using System.IO;
using System.Text.Json;
using Cross_platform.Server.Database;

namespace Cross_platform.Server;

/// <summary>Account bans, kept in <c>bans.json</c> under the data folder.</summary>
public sealed class BanList : IBanStore
{
    /// <summary>One banned account. <see cref="Until"/> is UTC; null is permanent.</summary>
    public sealed class Ban
    {
        public string Account { get; set; } = "";
        public DateTime? Until { get; set; }
        public string Reason { get; set; } = "";
        public string By { get; set; } = "";
    }

    readonly string _path;
    readonly object _gate = new();
    readonly List<Ban> _bans = new();

    public BanList(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        _path = Path.Combine(dataDirectory, "bans.json");
        if (File.Exists(_path))
            _bans = JsonSerializer.Deserialize<List<Ban>>(File.ReadAllText(_path)) ?? new List<Ban>();
    }

    /// <summary>The account's ban in force, matched ignoring case; expired bans don't count.</summary>
    public Ban Active(string account)
    {
        lock (_gate) return _bans.Find(b => Live(b) && Matches(b, account));
    }

    /// <summary>A new ban replaces any earlier one for the same account.</summary>
    public void Add(string account, TimeSpan? duration, string reason, string by)
    {
        lock (_gate)
        {
            _bans.RemoveAll(b => Matches(b, account));
            _bans.Add(new Ban { Account = account, Until = DateTime.UtcNow + duration, Reason = reason, By = by });
            Save();
        }
    }

    public bool Remove(string account)
    {
        lock (_gate)
        {
            if (_bans.RemoveAll(b => Matches(b, account)) == 0) return false;
            Save();
            return true;
        }
    }

    /// <summary>The bans in force now.</summary>
    public IEnumerable<Ban> All
    {
        get { lock (_gate) return _bans.Where(Live).ToList(); }
    }

    static bool Live(Ban b) => b.Until is not { } u || u > DateTime.UtcNow;

    static bool Matches(Ban b, string account) => string.Equals(b.Account, account, StringComparison.OrdinalIgnoreCase);

    void Save() => AtomicFile.Write(_path, JsonSerializer.Serialize(_bans, new JsonSerializerOptions { WriteIndented = true }));
}
