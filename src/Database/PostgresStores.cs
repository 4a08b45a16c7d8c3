using System;
using System.Collections.Generic;
using System.Text.Json;
using Npgsql;

namespace Cross_platform.Server.Database;

/// <summary>Guilds, one row each with its members as JSON. A unique index on <c>lower(name)</c>
/// keeps names unique server-wide, ignoring case.</summary>
public sealed class PostgresGuildStore : IGuildStore
{
    private readonly NpgsqlDataSource _ds;

    public PostgresGuildStore(NpgsqlDataSource dataSource) { _ds = dataSource; }

    public bool NameTaken(string name)
    {
        using NpgsqlCommand cmd = _ds.CreateCommand("SELECT EXISTS (SELECT 1 FROM guilds WHERE lower(name) = lower($1))").With(name);
        return (bool)cmd.ExecuteScalar();
    }

    public GuildModel Get(string guildId)
    {
        List<GuildModel> found = Guilds("SELECT guild_id, name, leader_character_id, members, created_at FROM guilds WHERE guild_id = $1", guildId);
        return found.Count > 0 ? found[0] : null;
    }

    /// <summary>Null when the name is taken, decided by the index so two worlds can't both win it.</summary>
    public GuildModel Create(string name, string leaderCharId, string leaderName)
    {
        var g = new GuildModel { Name = name, LeaderCharacterId = leaderCharId };
        g.Members.Add(new GuildMember { CharacterId = leaderCharId, Name = leaderName });
        return Write(g, "ON CONFLICT DO NOTHING") == 1 ? g : null;
    }

    public void Save(GuildModel guild) =>
        Write(guild, "ON CONFLICT (guild_id) DO UPDATE SET name = excluded.name, " +
            "leader_character_id = excluded.leader_character_id, members = excluded.members");

    public void Delete(string guildId)
    {
        using NpgsqlCommand cmd = _ds.CreateCommand("DELETE FROM guilds WHERE guild_id = $1").With(guildId);
        cmd.ExecuteNonQuery();
    }

    public IEnumerable<GuildModel> All() =>
        Guilds("SELECT guild_id, name, leader_character_id, members, created_at FROM guilds");

    private int Write(GuildModel g, string onConflict)
    {
        using NpgsqlCommand cmd = _ds.CreateCommand(
            "INSERT INTO guilds (guild_id, name, leader_character_id, members, created_at) VALUES ($1, $2, $3, $4::jsonb, $5) " + onConflict)
            .With(g.GuildId, g.Name, g.LeaderCharacterId, JsonSerializer.Serialize(g.Members), g.CreatedAt);
        return cmd.ExecuteNonQuery();
    }

    private List<GuildModel> Guilds(string sql, params object[] args) =>
        _ds.Rows(sql, r => new GuildModel
        {
            GuildId = r.GetString(0),
            Name = r.GetString(1),
            LeaderCharacterId = r.GetString(2),
            Members = JsonSerializer.Deserialize<List<GuildMember>>(r.GetString(3)),
            CreatedAt = r.GetDateTime(4),
        }, args);
}

/// <summary>Bans by account name, one per name ignoring case; an expired ban is ignored.</summary>
public sealed class PostgresBanStore : IBanStore
{
    private const string Live = "(until IS NULL OR until > now())";
    private readonly NpgsqlDataSource _ds;

    public PostgresBanStore(NpgsqlDataSource dataSource) { _ds = dataSource; }

    public BanList.Ban Active(string account)
    {
        List<BanList.Ban> found = Bans($"SELECT account, until, reason, banned_by FROM bans WHERE lower(account) = lower($1) AND {Live}", account);
        return found.Count > 0 ? found[0] : null;
    }

    /// <summary>A new ban on a name replaces the one it had.</summary>
    public void Add(string account, TimeSpan? duration, string reason, string by)
    {
        DateTime? until = duration is { } d ? DateTime.UtcNow + d : null;
        using NpgsqlCommand cmd = _ds.CreateCommand(
            "INSERT INTO bans (account, until, reason, banned_by) VALUES ($1, $2, $3, $4) " +
            "ON CONFLICT ((lower(account))) DO UPDATE SET account = excluded.account, until = excluded.until, " +
            "reason = excluded.reason, banned_by = excluded.banned_by")
            .With(account, until, reason, by);
        cmd.ExecuteNonQuery();
    }

    public bool Remove(string account)
    {
        using NpgsqlCommand cmd = _ds.CreateCommand("DELETE FROM bans WHERE lower(account) = lower($1)").With(account);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>The bans in force; expired ones no longer ban anyone.</summary>
    public IEnumerable<BanList.Ban> All => Bans($"SELECT account, until, reason, banned_by FROM bans WHERE {Live} ORDER BY account");

    private List<BanList.Ban> Bans(string sql, params object[] args) =>
        _ds.Rows(sql, r => new BanList.Ban
        {
            Account = r.GetString(0),
            Until = r.IsDBNull(1) ? null : r.GetDateTime(1),
            Reason = r.GetString(2),
            By = r.GetString(3),
        }, args);
}

/// <summary>One audit row per call, stamped by the database.</summary>
public sealed class PostgresAuditLog : IAuditLog
{
    private readonly NpgsqlDataSource _ds;

    public PostgresAuditLog(NpgsqlDataSource dataSource) { _ds = dataSource; }

    public void Write(string kind, string accountId, string characterId, object detail)
    {
        // As in JsonAuditLog, a failure is logged and the record dropped: auditing never throws into game code.
        try
        {
            using NpgsqlCommand cmd = _ds.CreateCommand("INSERT INTO audit (kind, account_id, character_id, detail) VALUES ($1, $2, $3, $4::jsonb)")
                .With(kind, accountId, characterId, JsonSerializer.Serialize(detail));
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Audit] {ex.Message}");
        }
    }
}

/// <summary>Tickets minted by the login service (stubs/LoginService stands in for it).</summary>
public sealed class PostgresLoginTickets : ILoginTickets
{
    private readonly NpgsqlDataSource _ds;

    public PostgresLoginTickets(NpgsqlDataSource dataSource) { _ds = dataSource; }

    public string Redeem(string ticket)
    {
        // One DELETE both spends and reads the ticket, so two worlds redeeming it at once can't
        // both get the account. An expired ticket is deleted too, and names no one.
        using NpgsqlCommand cmd = _ds.CreateCommand(
            "DELETE FROM login_tickets WHERE ticket = $1 RETURNING account_id, expires_at > now()").With(ticket);
        using NpgsqlDataReader r = cmd.ExecuteReader();
        return r.Read() && r.GetBoolean(1) ? r.GetString(0) : null;
    }
}

/// <summary>The world list: one row a world, holding its latest report and when it came.</summary>
public sealed class PostgresWorldDirectory : IWorldDirectory
{
    private readonly NpgsqlDataSource _ds;

    public PostgresWorldDirectory(NpgsqlDataSource dataSource) { _ds = dataSource; }

    public void Report(WorldStatus s)
    {
        using NpgsqlCommand cmd = _ds.CreateCommand(
            "INSERT INTO worlds (name, host, port, protocol, online, max_players, reported_at) VALUES ($1, $2, $3, $4, $5, $6, now()) " +
            "ON CONFLICT (name) DO UPDATE SET host = excluded.host, port = excluded.port, protocol = excluded.protocol, " +
            "online = excluded.online, max_players = excluded.max_players, reported_at = excluded.reported_at")
            .With(s.Name, s.Host, s.Port, s.Protocol, s.Online, s.MaxPlayers);
        cmd.ExecuteNonQuery();
    }
}
