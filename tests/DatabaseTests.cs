/*
 * Tests the PostgreSQL stores against a live database. The fixture finds a connection string once
 * for the test class, and each test builds its own PostgresGameStore on it through the
 * constructor. Every name a test creates comes from Fresh, so rows left by earlier runs never
 * collide with new ones. Sql, Mint and OnlineIn bypass the store with raw SQL, either to plant
 * login tickets or to read the worlds table directly. The last two tests run a TestServer on its
 * own PostgresGameStore, checking ticket sign-in and world reporting from end to end.
 */
using System.Diagnostics;
using System.Text.Json;
using Cross_platform.Server;
using Cross_platform.Server.Database;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Cross_platform.Shared.Packets;
using Npgsql;
using Xunit;

namespace Cross_platform.Tests;

/// <summary>A real PostgreSQL for the tests: CROSS_PLATFORM_TEST_DB, or else the one
/// scripts/test-db.sh installs, starts and names on its last line.</summary>
public sealed class TestDatabase
{
    public string ConnectionString { get; }

    public TestDatabase()
    {
        ConnectionString = Environment.GetEnvironmentVariable("CROSS_PLATFORM_TEST_DB");
        if (!string.IsNullOrEmpty(ConnectionString)) return;
        // Climbs parent folders from the test binaries until one holds Cross_platform.slnx, so the
        // script is found wherever the tests run from.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Cross_platform.slnx"))) root = root.Parent;
        var p = Process.Start(new ProcessStartInfo("bash", Path.Combine(root.FullName, "scripts", "test-db.sh")) { RedirectStandardOutput = true });
        // Reading all output before WaitForExit keeps a full output pipe from stalling the script;
        // only its last line is used.
        var lines = p.StandardOutput.ReadToEnd().Trim().Split('\n');
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, "scripts/test-db.sh failed");
        ConnectionString = lines[^1].Trim();
    }
}

/// <summary>The PostgreSQL store against a real server. Every test makes fresh names, so reruns
/// on the same database pass.</summary>
public sealed class DatabaseTests : IClassFixture<TestDatabase>, IDisposable
{
    readonly string _cs;
    readonly PostgresGameStore _store;

    public DatabaseTests(TestDatabase db)
    {
        _cs = db.ConnectionString;
        _store = new PostgresGameStore(_cs);
    }

    public void Dispose() => _store.Dispose();

    /// <summary>
    /// The "N" form is 32 hex digits with no dashes, and the first 10 are appended, so Fresh("Bob")
    /// gives "Bob" followed by ten hex characters.
    /// </summary>
    static string Fresh(string prefix) => prefix + Guid.NewGuid().ToString("N")[..10];

    void Sql(string sql, params object[] args)
    {
        // Uses a separate data source from _store. Each argument becomes a positional parameter,
        // bound to $1, $2 and so on in order.
        using var ds = NpgsqlDataSource.Create(_cs);
        using var cmd = ds.CreateCommand(sql);
        foreach (var a in args) cmd.Parameters.Add(new NpgsqlParameter { Value = a });
        cmd.ExecuteNonQuery();
    }

    /// <summary>What the login service does: a ticket for an account, good for <paramref name="life"/>.</summary>
    string Mint(string accountId, int lifeSeconds)
    {
        var ticket = Fresh("t");
        // A negative lifeSeconds puts expires_at in the past, which is how the tests mint a ticket
        // that is already expired.
        Sql("INSERT INTO login_tickets (ticket, account_id, expires_at) VALUES ($1, $2, now() + make_interval(secs => $3))", ticket, accountId, lifeSeconds);
        return ticket;
    }

    [Fact]
    public void UsernameTakenIgnoringCase()
    {
        var name = Fresh("Bob");
        Assert.True(_store.Characters.CreateAccount(name, "hash", out var a));
        // The same name in upper case must be refused, and a lower-cased lookup must still find
        // the first account.
        Assert.False(_store.Characters.CreateAccount(name.ToUpperInvariant(), "other", out _));
        Assert.Equal(a.AccountId, _store.Characters.GetAccount(name.ToLowerInvariant()).AccountId);
        Assert.Equal("hash", _store.Characters.GetAccountById(a.AccountId).PasswordHash);
    }

    [Fact]
    public void GuildNameTakenIgnoringCase()
    {
        var name = Fresh("Knights ");
        var g = _store.Guilds.Create(name, "c1", "Leader");
        Assert.NotNull(g);
        Assert.True(_store.Guilds.NameTaken(name.ToUpperInvariant()));
        // The lower(name) index turns this into a conflict, so Create returns null and the first
        // guild keeps its leader.
        Assert.Null(_store.Guilds.Create(name.ToLowerInvariant(), "c2", "Other"));
        Assert.Equal("Leader", _store.Guilds.Get(g.GuildId).Members[0].Name);
    }

    [Fact]
    public void CharacterSavedAndReadBackWhole()
    {
        Assert.True(_store.Characters.CreateAccount(Fresh("ann"), "hash", out var a));
        Assert.True(_store.Characters.CreateCharacter(a.AccountId, "Ann", VocationId.Mage, out var ch, 3));
        // The name check is per account and ignores case.
        Assert.False(_store.Characters.CreateCharacter(a.AccountId, "ANN", VocationId.Mage, out _));

        ch.Gold = 1234; ch.PosX = 1.5f; ch.ZoneName = "crypt"; ch.GuildId = "g"; ch.PartyId = 7;
        ch.PassiveAllocation = new[] { 1, 2, 3, 4 };
        ch.Inventory.Add(new ItemDto { ItemKey = "bone", Name = "Bone", Quantity = 9 });
        ch.EquippedItems[1] = new ItemDto { ItemKey = "cap", EquipData = new EquipmentDataDto { Armor = 2.25f } };
        ch.ActiveQuests.Add(new QuestProgressDto { QuestId = "q1", Progress = new[] { 2, 0 } });
        ch.CompletedQuestIds.Add("q0");
        _store.Characters.SaveCharacter(a.AccountId, ch);

        var back = _store.Characters.LoadCharacter(a.AccountId, ch.CharacterId);
        // Comparing the serialized JSON checks every field at once, including inventory, equipment
        // and quest progress.
        Assert.Equal(JsonSerializer.Serialize(ch), JsonSerializer.Serialize(back));
        Assert.Equal(new[] { ch.CharacterId }, _store.Characters.GetAccountById(a.AccountId).CharacterIds);
        Assert.Equal("Ann", Assert.Single(_store.Characters.GetCharacterList(a.AccountId)).Name);
    }

    [Fact]
    public void ExpiredBanIgnoredLiveBanFound()
    {
        string old = Fresh("old"), live = Fresh("live");
        // A negative duration sets until one minute in the past: the row exists, but Active
        // filters it out. A null duration stores a null until, meaning the ban never ends.
        _store.Bans.Add(old, TimeSpan.FromMinutes(-1), "spam", "admin");
        _store.Bans.Add(live, null, "cheating", "admin");
        Assert.Null(_store.Bans.Active(old));
        var ban = _store.Bans.Active(live.ToUpperInvariant());
        Assert.Equal(("cheating", "admin", (DateTime?)null), (ban.Reason, ban.By, ban.Until));
    }

    [Fact]
    public void TicketRedeemsOnceAndExpires()
    {
        Assert.True(_store.Characters.CreateAccount(Fresh("tix"), "hash", out var a));
        var good = Mint(a.AccountId, 60);
        Assert.Equal(a.AccountId, _store.Tickets.Redeem(good));
        // The first Redeem deleted the row, so a second Redeem finds nothing. An expired ticket
        // and an unknown ticket also give null.
        Assert.Null(_store.Tickets.Redeem(good));
        Assert.Null(_store.Tickets.Redeem(Mint(a.AccountId, -1)));
        Assert.Null(_store.Tickets.Redeem(Fresh("unknown")));
    }

    [Fact]
    public void WorldReportArrives()
    {
        var name = Fresh("World ");
        _store.Worlds.Report(new WorldStatus(name, "play.example.test", 9050, 9, 3, 100));
        // The same name hits ON CONFLICT (name), so the row is updated in place and online reads
        // 5, not 3.
        _store.Worlds.Report(new WorldStatus(name, "play.example.test", 9050, 9, 5, 100));
        Assert.Equal(5, OnlineIn(name));
    }

    [Fact]
    public void TicketSignInThroughServerHost()
    {
        using var server = new TestServer(store: new PostgresGameStore(_cs));
        Assert.True(_store.Characters.CreateAccount(Fresh("web"), "hash", out var a));
        StcLoginResultPacket SignIn(string ticket)
        {
            var c = server.Connect();
            c.Send(PacketType.Login, new CtsLoginPacket { ProtocolVersion = 9, Ticket = ticket });
            return c.Last<StcLoginResultPacket>(PacketType.StcLoginResult);
        }
        var good = Mint(a.AccountId, 60);
        Assert.True(SignIn(good).Success);
        // Spent, then expired: both refused alike.
        foreach (var bad in new[] { good, Mint(a.AccountId, -1) })
        {
            var r = SignIn(bad);
            // The server gives a spent ticket and an expired ticket the same reply, since Redeem
            // returns null for both.
            Assert.Equal((false, "Your sign-in expired. Sign in again."), (r.Success, r.Message));
        }
    }

    [Fact]
    public void WorldReportThroughServerHost()
    {
        var world = Fresh("World ");
        using var server = new TestServer(c => { c.PublicHost = "play.example.test"; c.ServerName = world; }, new PostgresGameStore(_cs));
        server.Player(Fresh("P"));
        // One report slot passes; the report itself runs on a background task.
        server.Pump(ServerHost.WorldReportTicks);
        // Polls up to 100 times at 50 ms, about five seconds, because the report is written by a
        // background task after the pump.
        for (var i = 0; i < 100 && OnlineIn(world) != 1; i++) Thread.Sleep(50);
        Assert.Equal(1, OnlineIn(world));
    }

    /// <summary>The one row a world has, or -1 when it never reported.</summary>
    int OnlineIn(string world)
    {
        using var ds = NpgsqlDataSource.Create(_cs);
        using var cmd = ds.CreateCommand("SELECT online FROM worlds WHERE name = $1");
        cmd.Parameters.Add(new NpgsqlParameter { Value = world });
        // ExecuteScalar gives null when there is no row, so the pattern fails and the result is
        // -1.
        return cmd.ExecuteScalar() is int n ? n : -1;
    }
}
