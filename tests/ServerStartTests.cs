/*
 * Runs the server the way Program does: LoadConfig reads a settings file, and Serve runs on its
 * own thread until a cancellation token fires. A LiteNetLib client then signs in over real UDP,
 * creates a character and enters the world. After the stop, the test checks that the character
 * file was saved and a backup zip was written. The second test types console lines through
 * Program.ConsoleCommand, posted to the host, and checks each reply together with its effect on a
 * connected player.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Cross_platform.Net;
using Cross_platform.Server;
using Cross_platform.Shared.Packets;
using LiteNetLib;
using Xunit;

namespace Cross_platform.Tests;

/// <summary>Jobs 1 and 2: the start as Program runs it, and the operator's console.</summary>
public class ServerStartTests
{
    [Fact]
    public void Job01_Start_ServesUdpAndSavesEveryoneOnStop()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cp-start-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        int port;
        // Binding to port 0 lets the OS pick a free loopback port; the socket is closed at once so
        // the server can bind that port.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        // Something to back up: the first snapshot skips a data folder with no JSON in it.
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        File.WriteAllText(Path.Combine(dir, "data", "seed.json"), "{}");
        var settings = Path.Combine(dir, "settings.json");
        // Only Port and DataDirectory are given, so the map name comes from the config's defaults,
        // which the next assertion expects to be verdant_vale.
        File.WriteAllText(settings, JsonSerializer.Serialize(new { Port = port, DataDirectory = Path.Combine(dir, "data") }));
        var config = Program.LoadConfig(settings);
        Assert.Equal("verdant_vale", config.MapName);

        using var stop = new CancellationTokenSource();
        // An empty StringReader gives Serve a console with no lines to read, so only the
        // cancellation token stops it.
        var server = new Thread(() => Program.Serve(config, stop, new StringReader("")));
        server.Start();

        var received = new List<byte[]>();
        var listener = new EventBasedNetListener();
        // Each payload is kept whole; byte 0 is the packet type that Await filters on.
        listener.NetworkReceiveEvent += (_, reader, _, _) => { received.Add(reader.GetRemainingBytes()); reader.Recycle(); };
        var client = new NetManager(listener);
        client.Start();
        var peer = client.Connect("127.0.0.1", port, "Cross_platform");
        var w = new ByteWriter();
        // The newest packet of a type that passes the check, waiting for it.
        T Await<T>(PacketType type, Func<T, bool> check = null)
        {
            // This waits up to 500 polls 10 ms apart, about five seconds, and searches newest
            // first, so the latest matching packet wins.
            for (var i = 0; i < 500; i++)
            {
                client.PollEvents();
                foreach (var d in received.Where(d => d[0] == (byte)type).Reverse())
                    if (Protocol.ReadJson<T>(d) is var p && (check == null || check(p))) return p;
                Thread.Sleep(10);
            }
            throw new TimeoutException(type.ToString());
        }
        void Send<T>(PacketType type, T payload)
        {
            // Before the first send, this waits up to about three seconds for the connection; once
            // connected, the loop ends at once.
            for (var i = 0; i < 300 && peer.ConnectionState != ConnectionState.Connected; i++) { client.PollEvents(); Thread.Sleep(10); }
            // One ByteWriter serves every send; its span is handed to Send before the next write
            // reuses it.
            peer.Send(Protocol.WriteJson(w, type, payload).Span, DeliveryMethod.ReliableOrdered);
        }

        try
        {
            Send(PacketType.Login, new CtsLoginPacket { ProtocolVersion = 9, Username = "udp", PasswordHash = "pw" });
            Assert.True(Await<StcLoginResultPacket>(PacketType.StcLoginResult).Success);
            Send(PacketType.CreateCharacter, new CtsCreateCharacterPacket { Name = "Udp" });
            // The check skips any character list sent before the new character exists, such as one
            // sent right after sign-in.
            var id = Await<StcCharacterListPacket>(PacketType.StcCharacterList, l => l.Characters.Count > 0).Characters.Single().CharacterId;
            Send(PacketType.SelectCharacter, new CtsSelectCharacterPacket { CharacterId = id });
            Assert.Equal("verdant_vale", Await<StcEnterWorldPacket>(PacketType.StcEnterWorld).MapName);
            Await<StcSnapshotPacket>(PacketType.StcSnapshot);
        }
        finally
        {
            // The stop runs in finally, so the server thread ends even when an assertion above
            // fails; the join gives it 30 seconds.
            stop.Cancel();
            Assert.True(server.Join(TimeSpan.FromSeconds(30)));
            client.Stop();
        }
        // Exactly one character file is expected, and it must name the zone the character stood in
        // when the server stopped.
        var saved = Directory.GetFiles(Path.Combine(dir, "data", "characters"), "*.json", SearchOption.AllDirectories);
        Assert.Contains("\"ZoneName\": \"verdant_vale\"", File.ReadAllText(Assert.Single(saved)));
        // Backups go into a folder beside the data directory, named after it with "-backups".
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(dir, "data-backups"), "saves-*.zip"));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Job02_Console_AdminCommandsAndZones()
    {
        using var srv = new TestServer();
        var bob = srv.Player("Bob");
        List<string> Type(string line)
        {
            List<string> reply = null;
            srv.Host.Post(h => reply = Program.ConsoleCommand(h, line));
            srv.Pump();
            return reply;
        }

        Assert.Contains("verdant_vale:", Type("zones")[0]);
        Assert.Equal("0 dungeon instance(s) open", Type("zones").Last());
        Assert.StartsWith("Unknown command.", Type("dance").Single());
        Type("announce hello world");
        Assert.Contains(bob.ChatSeen, m => m.Text == "[Server] hello world");
        Assert.Equal("Muted Bob for 3 min.", Type("mute Bob 3").Single());
        Assert.Equal("Unmuted Bob.", Type("unmute Bob").Single());
        // A 60-minute ban is reported in hours.
        Assert.Equal("Banned Bob for 1 hours.", Type("ban Bob 60 griefing").Single());
        // Twelve ticks give the banned player's kick time to close the link.
        srv.Pump(12);
        Assert.False(bob.Link.Connected);
        Assert.StartsWith("Bob: until", Type("bans").Single());
        Assert.False(srv.Connect().Login("Bob", "pw-Bob").Success);
        // The ban was made for "Bob", but "unban bob" lifts it, and the reply uses the lowercase
        // name.
        Assert.Equal("Unbanned bob.", Type("unban bob").Single());
        Assert.Equal("Nobody is banned.", Type("bans").Single());
        Assert.True(srv.Connect().Login("Bob", "pw-Bob").Success);
        // Bob's newest client signed in but never entered the world, and kick reports him as not
        // online.
        Assert.Equal("No player named 'Bob' is online.", Type("kick Bob").Single());
    }
}
