/*
 * Runs guild creation, invites, accepts, declines and leaving against an IGuildStore, where each
 * guild and its member list is persisted, while pending invites exist only in this object's
 * memory. Player-facing methods return an error message to show, with null or a returned guild
 * meaning success. A player's guild is held twice, on the session's GuildId and on its Character
 * record; SetGuild writes both, and Sync copies the character's value onto the session. The
 * 40-member cap is checked when inviting and again when accepting.
 */
using System.Collections.Generic;
using Cross_platform.Server.Database;

namespace Cross_platform.Server;

/// <summary>
/// Guild runtime state. Pending invites live in memory; guilds themselves live in the store.
/// </summary>
public sealed class GuildManager
{
    readonly IGuildStore _db;
    /// <summary>
    /// Keyed by the invitee session, so each player holds at most one pending guild invite and a
    /// newer invite replaces the older guild id.
    /// </summary>
    readonly Dictionary<ClientSession, string> _invites = new();

    public GuildManager(IGuildStore db) => _db = db;

    public string Create(ClientSession s, string name)
    {
        if (s.Entity == null || s.Character == null) return "No character.";
        if (s.GuildId.Length > 0) return "You're already in a guild.";
        name = name.Trim();
        // The length check runs on the trimmed name, so "  ab  " is rejected as two characters.
        if (name.Length < 3 || name.Length > 24) return "Guild name must be 3-24 characters.";
        if (_db.NameTaken(name)) return "That guild name is taken.";
        GuildModel guild = _db.Create(name, s.CharacterId, s.Entity.Name);
        // Null when another world or thread took the name since the check above.
        if (guild == null) return "That guild name is taken.";
        SetGuild(s, guild.GuildId);
        return null;
    }

    public string Invite(ClientSession from, ClientSession to)
    {
        if (from == to) return "You can't invite yourself.";
        if (from.GuildId.Length == 0) return "You're not in a guild.";
        GuildModel guild = _db.Get(from.GuildId);
        if (guild == null) return "Your guild no longer exists.";
        // Only the leader may invite.
        if (guild.LeaderCharacterId != from.CharacterId) return "Only the guild leader can invite.";
        if (to.GuildId == from.GuildId) return Name(to) + " is already in your guild.";
        if (to.GuildId.Length > 0) return Name(to) + " is already in a guild.";
        if (guild.Members.Count >= 40) return "Your guild is full.";
        // Only records the offer; membership changes in Accept.
        _invites[to] = from.GuildId;
        return null;
    }

    public GuildModel Accept(ClientSession s, out string error)
    {
        error = null;
        // The invite is consumed before the remaining checks, so a failed accept still needs a
        // fresh invite.
        if (!_invites.Remove(s, out string guildId))
        {
            error = "You have no pending guild invite.";
            return null;
        }
        GuildModel guild = _db.Get(guildId);
        if (guild == null)
        {
            error = "That guild no longer exists.";
            return null;
        }
        // Rechecked because other players may have joined between the invite and this accept.
        if (guild.Members.Count >= 40) { error = "That guild is full."; return null; }
        if (s.GuildId.Length > 0) { error = "You're already in a guild."; return null; }
        guild.Members.Add(new GuildMember { CharacterId = s.CharacterId, Name = s.Entity.Name });
        // The whole guild is saved before the session is marked, so the stored member list already
        // includes the player.
        _db.Save(guild);
        SetGuild(s, guildId);
        return guild;
    }

    public bool Decline(ClientSession s) => _invites.Remove(s);

    /// <summary>Removes the caller. The leader leaving disbands it; returns everyone now guildless.</summary>
    public List<ClientSession> Leave(ClientSession s, IEnumerable<ClientSession> allSessions)
    {
        _invites.Remove(s);
        var affected = new List<ClientSession> { s };
        if (s.GuildId.Length == 0) return affected;
        GuildModel guild = _db.Get(s.GuildId);
        // Captured before SetGuild clears s.GuildId, because the disband path needs the id to find
        // the other members.
        string gid = s.GuildId;
        SetGuild(s, "");
        if (guild == null) return affected;
        if (guild.LeaderCharacterId == s.CharacterId)
        {
            // The leader leaving deletes the guild; only sessions passed in allSessions are
            // cleared and reported as affected.
            _db.Delete(gid);
            foreach (ClientSession other in allSessions)
                if (other != s && other.GuildId == gid) { SetGuild(other, ""); affected.Add(other); }
            return affected;
        }
        // A non-leader is removed by character id, and the guild is saved without them.
        guild.Members.RemoveAll(m => m.CharacterId == s.CharacterId);
        _db.Save(guild);
        return affected;
    }

    public GuildModel GuildOf(ClientSession s) => s.GuildId.Length > 0 ? _db.Get(s.GuildId) : null;

    /// <summary>
    /// A session with no character gets "" (no guild).
    /// </summary>
    public static void Sync(ClientSession s) => s.GuildId = s.Character?.GuildId ?? "";

    void SetGuild(ClientSession s, string guildId)
    {
        s.GuildId = guildId;
        if (s.Character != null) s.Character.GuildId = guildId;
    }

    static string Name(ClientSession s) => s.Entity?.Name ?? s.Username ?? "?";
}
