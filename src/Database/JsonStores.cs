using System;
using System.IO;
using System.Text.Json;
using Cross_platform.Server.Auth;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;

namespace Cross_platform.Server.Database;

/// <summary>
/// The JSON file stores for accounts, characters, guilds, bans and the audit log,
/// behind <see cref="IGameStore"/>. Login tickets and the world directory are not
/// kept by this store.
/// </summary>
public sealed class JsonGameStore : IGameStore, IDisposable
{
    /// <summary>
    /// Passing a CharacterDatabase lets callers share one instance, so there is only one username
    /// index in memory.
    /// </summary>
    public JsonGameStore(string dataDirectory, CharacterDatabase characters = null)
    {
        Description = $"JSON files in {dataDirectory}";
        Characters = characters ?? new CharacterDatabase(dataDirectory);
        Guilds = new GuildDatabase(dataDirectory);
        Bans = new BanList(dataDirectory);
        Audit = new JsonAuditLog(dataDirectory);
    }

    public string Description { get; }
    public ICharacterStore Characters { get; }
    public IGuildStore Guilds { get; }
    /// <summary>
    /// Always null here; tickets and worlds must come from another store.
    /// </summary>
    public ILoginTickets Tickets { get => null; }
    public IWorldDirectory Worlds { get => null; }
    public IBanStore Bans { get; }
    public IAuditLog Audit { get; }

    /// <summary>
    /// Nothing to release: every file is opened and closed per call.
    /// </summary>
    public void Dispose() { }
}
/// <summary>
/// Append-only JSON lines under <c>data/audit.log</c>, each timestamped here in UTC
/// rather than by the caller.
/// </summary>
public sealed class JsonAuditLog : IAuditLog
{
    private readonly string _path;
    private readonly object _gate = new();

    public JsonAuditLog(string dataDirectory)
    {
        _path = Path.Combine(dataDirectory, "audit.log");
    }

    /// <summary>Serializes before locking and writes complete newline-terminated lines,
    /// so two threads' output never interleaves within a line.</summary>
    public void Write(string kind, string accountId, string characterId, object detail)
    {
        // The timestamp is taken here, before the lock, so it can trail a concurrent line by a
        // moment.
        string line = JsonSerializer.Serialize(new
        {
            at = DateTime.UtcNow,
            kind,
            accountId,
            characterId,
            detail,
        }) + "\n";

        // Failures are logged and swallowed, so auditing never throws into game code. The record
        // is dropped.
        try
        {
            lock (_gate)
            {
                // The lock orders appends only within this process.
                File.AppendAllText(_path, line);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Audit] {_path}: {ex.Message}");
        }
    }
}
