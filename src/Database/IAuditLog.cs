using System;
using System.Text.Json;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;

namespace Cross_platform.Server.Database;

/// <summary>
/// Security-relevant events, one record per call.
/// </summary>

public interface IAuditLog
{
    /// <summary>
    /// kind is free text. JsonAuditLog serializes detail as-is into the record.
    /// </summary>
    void Write(string kind, string accountId, string characterId, object detail);
}
/// <summary>
/// One character's line on a leaderboard: a flat copy of the fields the boards rank by.
/// </summary>
public sealed class LeaderboardEntry
{

    public string CharacterId { get; set; } = "";
    public string Name { get; set; } = "";
    public VocationId Vocation { get; set; }
    public int Level { get; set; }
    public int Xp { get; set; }
    public int PvpKills { get; set; }
    public int PvpDeaths { get; set; }
    public int Bounty { get; set; }
    public string GuildId { get; set; } = "";
    public DateTime LastSaved { get; set; }

    /// <summary>
    /// A flat copy: later changes to the character don't alter an entry already built.
    /// </summary>
    public static LeaderboardEntry From(CharacterFullStateDto c) => new()
    {
        CharacterId = c.CharacterId,
        Name = c.Name,
        Vocation = c.Vocation,
        Level = c.Level,
        Xp = c.CurrentXP,
        PvpKills = c.PvpKills,
        PvpDeaths = c.PvpDeaths,
        Bounty = c.Bounty,
        GuildId = c.GuildId,
        LastSaved = c.LastSaved,
    };

    /// <summary>Highest first; ties are broken by the board's secondary stat.</summary>
    public static int Compare(LeaderboardKind kind, LeaderboardEntry a, LeaderboardEntry b)
    {
        // b is compared to a, so higher values sort first. Entries tied on both stats compare
        // equal, and List.Sort may order them differently between calls. Every kind other than
        // PvpKills and Bounty ranks by Level, then Xp.
        int primary = kind switch
        {
            LeaderboardKind.PvpKills => (b.PvpKills != a.PvpKills) ? b.PvpKills.CompareTo(a.PvpKills) : b.Bounty.CompareTo(a.Bounty),
            LeaderboardKind.Bounty => (b.Bounty != a.Bounty) ? b.Bounty.CompareTo(a.Bounty) : b.PvpKills.CompareTo(a.PvpKills),
            _ => (b.Level != a.Level) ? b.Level.CompareTo(a.Level) : b.Xp.CompareTo(a.Xp),
        };
        return primary;
    }
}
