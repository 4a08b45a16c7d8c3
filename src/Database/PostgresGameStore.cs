using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Cross_platform.Server.Auth;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Npgsql;

namespace Cross_platform.Server.Database;

/// <summary>
/// The external database store: everything <see cref="JsonGameStore"/> keeps, plus login tickets
/// and the world list, in PostgreSQL. Its tables (<c>schema.sql</c>, shipped inside the program)
/// are created when missing. Every call takes its own pooled connection from one data source, so
/// the sub-stores are safe from any thread and across worlds sharing the database.
/// </summary>
public sealed class PostgresGameStore : IGameStore
{
    private readonly NpgsqlDataSource _ds;

    public PostgresGameStore(string connectionString)
    {
        _ds = NpgsqlDataSource.Create(connectionString);
        var where = new NpgsqlConnectionStringBuilder(connectionString);
        // The password stays out of the console.
        Description = $"PostgreSQL database {where.Database} on {where.Host}";
        CreateSchema();
        Characters = new PostgresCharacterStore(_ds);
        Guilds = new PostgresGuildStore(_ds);
        Bans = new PostgresBanStore(_ds);
        Audit = new PostgresAuditLog(_ds);
        Tickets = new PostgresLoginTickets(_ds);
        Worlds = new PostgresWorldDirectory(_ds);
    }

    public string Description { get; }
    public ICharacterStore Characters { get; }
    public IGuildStore Guilds { get; }
    public IBanStore Bans { get; }
    public IAuditLog Audit { get; }
    public ILoginTickets Tickets { get; }
    public IWorldDirectory Worlds { get; }

    public void Dispose() => _ds.Dispose();

    private void CreateSchema()
    {
        string sql;
        using (Stream s = typeof(PostgresGameStore).Assembly.GetManifestResourceStream("Cross_platform.Server.Database.schema.sql")
            ?? throw new InvalidOperationException("schema.sql is not embedded in the program"))
        using (var reader = new StreamReader(s)) { sql = reader.ReadToEnd(); }

        using NpgsqlConnection conn = _ds.OpenConnection();
        using NpgsqlTransaction tx = conn.BeginTransaction();
        // Worlds starting together would race on CREATE ... IF NOT EXISTS; the lock takes them one
        // at a time, and the tables are there for the second.
        using (var lockCmd = new NpgsqlCommand("SELECT pg_advisory_xact_lock(7411)", conn)) { lockCmd.ExecuteNonQuery(); }
        using (var cmd = new NpgsqlCommand(sql, conn)) { cmd.ExecuteNonQuery(); }
        tx.Commit();
    }
}

/// <summary>Positional parameters (<c>$1</c>, <c>$2</c>...) for every command, so values never
/// enter the SQL text.</summary>
internal static class PgArgs
{
    public static NpgsqlCommand With(this NpgsqlCommand cmd, params object[] args)
    {
        foreach (object a in args) { cmd.Parameters.Add(new NpgsqlParameter { Value = a ?? DBNull.Value }); }
        return cmd;
    }

    /// <summary>Every row a query returns, each made into a <typeparamref name="T"/>.</summary>
    public static List<T> Rows<T>(this NpgsqlDataSource ds, string sql, Func<NpgsqlDataReader, T> map, params object[] args)
    {
        var list = new List<T>();
        using NpgsqlCommand cmd = ds.CreateCommand(sql).With(args);
        using NpgsqlDataReader r = cmd.ExecuteReader();
        while (r.Read()) { list.Add(map(r)); }
        return list;
    }
}

/// <summary>
/// Accounts and characters, with <see cref="CharacterDatabase"/>'s rules: usernames unique ignoring
/// case (a unique index on <c>lower(username)</c>), a character slot limit and character names
/// unique within an account. Character state is kept whole as JSON. An account's
/// <see cref="AccountModel.CharacterIds"/> are its characters' rows, in creation order.
/// </summary>
public sealed class PostgresCharacterStore : ICharacterStore
{
    private readonly NpgsqlDataSource _ds;

    public PostgresCharacterStore(NpgsqlDataSource dataSource) { _ds = dataSource; }

    private const string AccountSelect =
        "SELECT account_id, username, password_hash, created, last_login, character_slots, email, email_verified, flags, " +
        "array(SELECT character_id FROM characters c WHERE c.account_id = a.account_id ORDER BY c.seq) FROM accounts a";

    public AccountModel GetAccount(string username) =>
        FirstAccount(AccountSelect + " WHERE lower(username) = lower($1)", username);

    public AccountModel GetAccountById(string accountId) =>
        FirstAccount(AccountSelect + " WHERE account_id = $1", accountId);

    public bool CreateAccount(string username, string passwordHash, out AccountModel account)
    {
        // As in CharacterDatabase, the caller gets an account object even on failure; it is never written.
        account = new AccountModel { Username = username, PasswordHash = passwordHash };
        // The unique index decides a name taken ignoring case, even between two worlds at once.
        if (WriteAccount(account, "ON CONFLICT DO NOTHING") == 0) { return false; }
        Console.WriteLine($"[DB] Created account: {username} ({account.AccountId})");
        return true;
    }

    /// <summary>Writes the account's own fields; its character list follows its characters.</summary>
    public void SaveAccount(AccountModel account) =>
        WriteAccount(account, "ON CONFLICT (account_id) DO UPDATE SET username = excluded.username, " +
            "password_hash = excluded.password_hash, last_login = excluded.last_login, character_slots = excluded.character_slots, " +
            "email = excluded.email, email_verified = excluded.email_verified, flags = excluded.flags");

    public void NoteLogin(string accountId)
    {
        using NpgsqlCommand cmd = _ds.CreateCommand("UPDATE accounts SET last_login = now() WHERE account_id = $1").With(accountId);
        cmd.ExecuteNonQuery();
    }

    public IEnumerable<AccountModel> AllAccounts() => Accounts(AccountSelect);

    /// <summary>Ranked in the database, in the order of <see cref="LeaderboardEntry.Compare"/>.</summary>
    public List<LeaderboardEntry> Leaderboard(LeaderboardKind kind, int count)
    {
        // Fixed text per kind: nothing from the caller enters the SQL.
        string order = kind switch
        {
            LeaderboardKind.PvpKills => "(state->>'PvpKills')::int DESC, (state->>'Bounty')::int DESC",
            LeaderboardKind.Bounty => "(state->>'Bounty')::int DESC, (state->>'PvpKills')::int DESC",
            _ => "(state->>'Level')::int DESC, (state->>'CurrentXP')::int DESC",
        };
        var board = new List<LeaderboardEntry>();
        foreach (CharacterFullStateDto c in States($"SELECT state FROM characters ORDER BY {order} LIMIT $1", Math.Max(count, 0)))
        {
            board.Add(LeaderboardEntry.From(c));
        }
        return board;
    }

    public List<CharacterSummaryDto> GetCharacterList(string accountId)
    {
        var list = new List<CharacterSummaryDto>();
        foreach (CharacterFullStateDto c in States("SELECT state FROM characters WHERE account_id = $1 ORDER BY seq", accountId))
        {
            list.Add(new CharacterSummaryDto
            {
                CharacterId = c.CharacterId, Name = c.Name, Vocation = c.Vocation,
                Level = c.Level, Appearance = c.Appearance, LastLogin = c.LastSaved,
            });
        }
        return list;
    }

    public CharacterFullStateDto LoadCharacter(string accountId, string characterId)
    {
        List<CharacterFullStateDto> found = States("SELECT state FROM characters WHERE account_id = $1 AND character_id = $2", accountId, characterId);
        return found.Count > 0 ? found[0] : null;
    }

    public void SaveCharacter(string accountId, CharacterFullStateDto state)
    {
        // This stamps the caller's own object, as CharacterDatabase does.
        state.LastSaved = DateTime.UtcNow;
        using NpgsqlCommand cmd = _ds.CreateCommand(InsertCharacter +
            // A character id never moves to another account.
            " ON CONFLICT (character_id) DO UPDATE SET name = excluded.name, state = excluded.state WHERE characters.account_id = excluded.account_id")
            .With(state.CharacterId, accountId, state.Name, JsonSerializer.Serialize(state));
        cmd.ExecuteNonQuery();
    }

    private const string InsertCharacter = "INSERT INTO characters (character_id, account_id, name, state) VALUES ($1, $2, $3, $4::jsonb)";

    public bool CreateCharacter(string accountId, string name, VocationId vocation, out CharacterFullStateDto created, byte appearance = 0)
    {
        created = new CharacterFullStateDto();
        using NpgsqlConnection conn = _ds.OpenConnection();
        using NpgsqlTransaction tx = conn.BeginTransaction();

        // Locking the account row holds the slot count and the name check until the insert commits.
        object slots;
        using (var cmd = new NpgsqlCommand("SELECT character_slots FROM accounts WHERE account_id = $1 FOR UPDATE", conn).With(accountId))
        {
            slots = cmd.ExecuteScalar();
        }
        if (slots == null) { return false; }

        long count; bool nameTaken;
        using (var cmd = new NpgsqlCommand(
            "SELECT count(*), coalesce(bool_or(lower(name) = lower($2)), false) FROM characters WHERE account_id = $1", conn).With(accountId, name))
        using (NpgsqlDataReader r = cmd.ExecuteReader())
        {
            r.Read();
            count = r.GetInt64(0);
            nameTaken = r.GetBoolean(1);
        }
        if (count >= (int)slots || nameTaken) { return false; }

        created = CharacterDatabase.NewCharacterState(name, vocation, appearance);
        created.LastSaved = DateTime.UtcNow;
        using (var cmd = new NpgsqlCommand(InsertCharacter, conn).With(created.CharacterId, accountId, name, JsonSerializer.Serialize(created)))
        {
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        Console.WriteLine($"[DB] Created character '{name}' ({created.CharacterId}) for account {accountId}");
        return true;
    }

    private int WriteAccount(AccountModel a, string onConflict)
    {
        using NpgsqlCommand cmd = _ds.CreateCommand(
            "INSERT INTO accounts (account_id, username, password_hash, created, last_login, character_slots, email, email_verified, flags) " +
            "VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9) " + onConflict)
            .With(a.AccountId, a.Username, a.PasswordHash, a.Created, a.LastLogin, a.CharacterSlots, a.Email, a.EmailVerified, a.Flags);
        return cmd.ExecuteNonQuery();
    }

    private AccountModel FirstAccount(string sql, string arg)
    {
        List<AccountModel> found = Accounts(sql, arg);
        return found.Count > 0 ? found[0] : null;
    }

    private List<AccountModel> Accounts(string sql, params object[] args) =>
        _ds.Rows(sql, r => new AccountModel
        {
            AccountId = r.GetString(0),
            Username = r.GetString(1),
            PasswordHash = r.GetString(2),
            Created = r.GetDateTime(3),
            LastLogin = r.IsDBNull(4) ? null : r.GetDateTime(4),
            CharacterSlots = r.GetInt32(5),
            Email = r.IsDBNull(6) ? null : r.GetString(6),
            EmailVerified = r.GetBoolean(7),
            Flags = r.GetInt32(8),
            CharacterIds = new List<string>(r.GetFieldValue<string[]>(9)),
        }, args);

    private List<CharacterFullStateDto> States(string sql, params object[] args) =>
        _ds.Rows(sql, r => JsonSerializer.Deserialize<CharacterFullStateDto>(r.GetString(0)), args);
}
