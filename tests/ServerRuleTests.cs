/*
 * Drives a TestServer, a ServerHost on a loopback link, through sign-in limits, bans,
 * password-hash upgrades, web-login rules, party and guild break-ups, input flooding and dungeon
 * party caps. Each test builds its own server in a using block, so the server and its data folder
 * go away when the test ends. Time only passes when a test calls Pump or sends through a client,
 * so tick counts such as 12 or GraceTicks - 30 decide exactly what the server has done before each
 * assertion.
 */
using Cross_platform.Net;
using Cross_platform.Server;
using Cross_platform.Server.Database;
using Cross_platform.Shared.Packets;
using Xunit;

namespace Cross_platform.Tests;

/// <summary>The rules and error paths the jobs rest on, through ServerHost.</summary>
public class ServerRuleTests
{
    [Fact]
    public void SignIn_FiveWrongPasswordsKick_BansRefuseUntilTheyExpire()
    {
        using var srv = new TestServer();
        // This first sign-in under the new name makes "right" dan's password: later attempts are
        // checked against it, and the sign-in after the ban succeeds with it.
        srv.Connect().Login("dan", "right");
        var guesser = srv.Connect();
        // The loop stops one short of MaxFailedLogins, so no kick has arrived yet; the next wrong
        // guess reaches the limit.
        for (var i = 0; i < ServerHost.MaxFailedLogins - 1; i++)
            Assert.Equal("Invalid username or password.", guesser.Login("dan", "guess" + i).Message);
        Assert.Null(guesser.Last<StcKickedPacket>(PacketType.StcKicked));
        guesser.Login("dan", "last guess");
        // The extra ticks let the kick packet arrive and the link close before the checks run.
        srv.Pump(12);
        Assert.Equal("Too many failed sign-ins.", guesser.Last<StcKickedPacket>(PacketType.StcKicked).Message);
        Assert.False(guesser.Link.Connected);

        // The ban is stored under "DAN" but refuses "dan", so the test expects ban names to match
        // without regard to case.
        srv.Host.Bans.Add("DAN", TimeSpan.FromMinutes(5), "botting", "test");
        var banned = srv.Connect();
        // All MaxFailedLogins tries are refused for the ban, yet the link stays up, so refused
        // banned sign-ins are not counted as failed passwords.
        for (var i = 0; i < ServerHost.MaxFailedLogins; i++)
            Assert.StartsWith("This account is banned until", banned.Login("dan", "right").Message);
        Assert.True(banned.Link.Connected);
        // Adding the ban again with a negative length leaves it already expired, so Active finds
        // nothing and the right password works again.
        srv.Host.Bans.Add("dan", TimeSpan.FromMinutes(-1), "served", "test");
        Assert.Null(srv.Host.Bans.Active("dan"));
        Assert.True(banned.Login("dan", "right").Success);
    }

    [Fact]
    public void SignIn_LegacyHashUpgrades_WebLoginRules()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cp-legacy-" + Guid.NewGuid().ToString("N"));
        var db = new CharacterDatabase(dir);
        // The account is stored with a bcrypt work factor of 4 before the server starts; the same
        // database object is handed to the store, so the test reads back what the server wrote.
        db.CreateAccount("old", BCrypt.Net.BCrypt.HashPassword("pw", 4), out _);
        using (var srv = new TestServer(cfg => cfg.DataDirectory = dir, new JsonGameStore(dir, db)))
        {
            Assert.True(srv.Connect().Login("old", "pw").Success);
            // After the sign-in, the stored hash no longer needs a rehash at cost 10, so the
            // legacy hash was upgraded.
            Assert.False(BCrypt.Net.BCrypt.PasswordNeedsRehash(db.GetAccount("old").PasswordHash, 10));
            var ticket = srv.Connect();
            // A ticket sign-in sent to a server without RequireWebLogin is refused with a message.
            ticket.Send(PacketType.Login, new CtsLoginPacket { ProtocolVersion = 9, Ticket = "abc" });
            Assert.Equal("This server doesn't use website sign-in.", ticket.Last<StcLoginResultPacket>(PacketType.StcLoginResult).Message);
        }

        using var web = new TestServer(cfg => cfg.RequireWebLogin = true);
        // With RequireWebLogin set, a plain username and password is refused even for a new name.
        Assert.Equal("Sign in with your website account (Play online).", web.Connect().Login("new", "pw").Message);
    }

    [Fact]
    public void Party_GraceExpiryDisbands_GuildLeaderLeavingDisbands()
    {
        using var srv = new TestServer();
        var a = srv.Player("Stay");
        var b = srv.Player("Gone");
        a.Chat("/invite Gone");
        b.Chat("/accept");
        a.Chat("/guild create Wanderers");
        a.Chat("/guild invite Gone");
        b.Chat("/guild accept");

        // When the guild's leader leaves, the whole guild is disbanded, and the remaining member
        // is told why.
        a.Chat("/guild leave");
        Assert.True(b.Saw("\"Wanderers\" was disbanded — Stay was the leader."));
        b.Chat("/guild info");
        Assert.True(b.Saw("You are not in a guild."));

        b.Link.Disconnect();
        // Thirty ticks before the grace period ends the party still exists; 45 more ticks end at
        // GraceTicks + 15, past the limit.
        srv.Pump(PartyManager.GraceTicks - 30);
        Assert.False(a.Saw("didn't come back"));
        srv.Pump(45);
        Assert.True(a.Saw("Gone didn't come back; the party was disbanded."));
        Assert.Equal(0u, a.Session.PartyId);
    }

    [Fact]
    public void Abuse_InputFloodKicks_InputsBeforeWorldIgnored()
    {
        using var srv = new TestServer();
        var lobby = srv.Connect();
        // This client is signed in but has no character in the world, so its input bundle is
        // ignored and the link stays up.
        lobby.Login("early", "pw");
        var w = new ByteWriter();
        var bundle = Protocol.WriteInputs(w, new[] { InputCmd.Empty(5) }).Span.ToArray();
        lobby.SendRaw(bundle);
        Assert.True(lobby.Link.Connected);

        var flood = srv.Player("Flooder");
        // InputBudget * 4 + 1 bundles are queued before any tick runs, one more than four ticks'
        // budget, and the test expects a kick and a log line.
        for (var i = 0; i < ServerHost.InputBudget * 4 + 1; i++) flood.Link.Send(bundle, Channel.Unreliable);
        srv.Pump(12);
        Assert.False(flood.Link.Connected);
        Assert.Contains(srv.Log, l => l.Contains("kicked for flooding"));
    }

    [Fact]
    public void Portal_PartyLargerThanTheDungeonAllowsIsRefused()
    {
        using var srv = new TestServer();
        var lead = srv.Player("Lead");
        // The party is four players: the leader plus three members.
        foreach (var name in new[] { "M1", "M2", "M3" })
        {
            var member = srv.Player(name);
            lead.Chat("/invite " + name);
            member.Chat("/accept");
        }
        var crypt = srv.Host.Zone.Map.World.DungeonEntrances.First(d => d.Instanced);
        // Putting the leader on the first instanced entrance and pumping six ticks triggers the
        // entry check; the refusal leaves him in the overworld zone and opens no instance.
        lead.Entity.Position = crypt.Position;
        srv.Pump(6);
        Assert.True(lead.Saw($"At most {crypt.MaxPlayers} players can enter together."));
        Assert.Same(srv.Host.Zone, lead.Session.Zone);
        Assert.Equal(0, srv.Host.InstanceCount);
    }
}
