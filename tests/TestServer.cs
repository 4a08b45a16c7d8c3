/*
 * Wires a ServerHost to an in-memory LoopbackTransport, a fresh temp data folder and a captured
 * log, the way the program builds one, with nothing running on its own. Every helper sends a
 * packet and then pumps the host a set number of ticks, so any replies are already in the client's
 * Received list when Last, All or Saw read it. TestClient wraps one loopback link: it writes JSON
 * or input-bundle packets through a shared ByteWriter and decodes received packets by their first
 * byte, the packet type. Player chains Connect, Login and EnterWorld to give a test a character
 * already in the world.
 */
using System.Numerics;
using System.Text.Json;
using Cross_platform.Net;
using Cross_platform.Server;
using Cross_platform.Server.Database;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Core;

namespace Cross_platform.Tests;

/// <summary>A ServerHost on a loopback transport and a temp data folder, as the program joins them.</summary>
public sealed class TestServer : IDisposable
{
    public ServerConfig Config { get; }
    public ServerHost Host { get; }
    public LoopbackTransport Transport { get; } = new();
    public List<string> Log { get; } = new();

    public TestServer(Action<ServerConfig> configure = null, IGameStore store = null, bool trusted = false)
    {
        Config = new ServerConfig
        {
            DataDirectory = Path.Combine(Path.GetTempPath(), "cp-test-" + Guid.NewGuid().ToString("N")),
            SpawnTestPopulation = false,
        };
        // The callback runs after the defaults and before the host is built, so it can replace the
        // data folder or turn on options such as RequireWebLogin.
        configure?.Invoke(Config);
        Host = new ServerHost(Config, store ?? new JsonGameStore(Config.DataDirectory));
        // Log lines are added while holding a lock on the Log list.
        Host.Log = line => { lock (Log) Log.Add(line); };
        Host.AddTransport(Transport, trusted);
    }

    public void Pump(int ticks = 1) => Host.Pump(ticks);

    public TestClient Connect()
    {
        var c = new TestClient(this, Transport.Connect());
        // One tick lets the host register the new link before the test's first packet.
        Pump();
        return c;
    }

    /// <summary>A signed-in client with a fresh character standing in the world.</summary>
    public TestClient Player(string name)
    {
        var c = Connect();
        // The password is derived from the name, so a later test client can sign in again as "pw-"
        // plus the name.
        c.Login(name, "pw-" + name);
        c.EnterWorld(name);
        return c;
    }

    public void Dispose()
    {
        Host.Dispose();
        // Any error while deleting the data folder is swallowed.
        try { Directory.Delete(Config.DataDirectory, true); } catch { }
    }
}

/// <summary>One game client on the loopback transport: sends packets and reads what came back.</summary>
public sealed class TestClient
{
    readonly TestServer _server;
    readonly ByteWriter _writer = new();
    public LoopbackClient Link { get; }
    public string Username { get; private set; }

    public TestClient(TestServer server, LoopbackClient link)
    {
        _server = server;
        Link = link;
    }

    /// <summary>
    /// The session is found by the name of the last Login call; First throws if no session has that
    /// name.
    /// </summary>
    public ClientSession Session => _server.Host.Sessions.First(s => s.Username == Username);
    public Entity Entity => Session.Entity;

    public void Send<T>(PacketType type, T payload, int ticks = 1)
    {
        // The shared writer is reused, and its span is sent before the next write.
        var w = Protocol.WriteJson(_writer, type, payload);
        Link.Send(w.Span);
        _server.Pump(ticks);
    }

    public void SendRaw(byte[] data, int ticks = 1)
    {
        Link.Send(data);
        _server.Pump(ticks);
    }

    public void Chat(string text, int ticks = 1) => Send(PacketType.Chat, new CtsChatMessagePacket { Text = text }, ticks);

    /// <summary>Every JSON packet of a type received so far, oldest first.</summary>
    public List<T> All<T>(PacketType type) => Link.Received
        .Where(p => p.Data.Length > 0 && (PacketType)p.Data[0] == type)
        .Select(p => Protocol.ReadJson<T>(p.Data)).ToList();

    /// <summary>
    /// Returns null when no packet of that type has arrived.
    /// </summary>
    public T Last<T>(PacketType type) => All<T>(type).LastOrDefault();

    /// <summary>The system messages received so far.</summary>
    public List<string> System => All<StcSystemMessagePacket>(PacketType.StcSystemMessage).Select(p => p.Text).ToList();

    public bool Saw(string text) => System.Any(t => t.Contains(text));

    public List<StcChatMessagePacket> ChatSeen => All<StcChatMessagePacket>(PacketType.StcChatMessage);

    public StcLoginResultPacket Login(string user, string password, int version = 9)
    {
        // The name is stored before sending, so Session can find the session even if the sign-in
        // fails.
        Username = user;
        Send(PacketType.Login, new CtsLoginPacket { ProtocolVersion = version, Username = user, PasswordHash = password });
        return Last<StcLoginResultPacket>(PacketType.StcLoginResult);
    }

    public StcEnterWorldPacket EnterWorld(string name)
    {
        Send(PacketType.CreateCharacter, new CtsCreateCharacterPacket { Name = name });
        // The newest character list is searched by name; First throws if the character was not
        // created.
        var id = Last<StcCharacterListPacket>(PacketType.StcCharacterList).Characters.First(c => c.Name == name).CharacterId;
        Send(PacketType.SelectCharacter, new CtsSelectCharacterPacket { CharacterId = id });
        return Last<StcEnterWorldPacket>(PacketType.StcEnterWorld);
    }

    /// <summary>Queue inputs for the next ticks, as a client's bundle does.</summary>
    public void Move(sbyte x, sbyte z, int ticks)
    {
        // Commands are stamped for the ticks after the current one, at most MaxInputsPerBundle of
        // them; any further pumped ticks run with no queued input.
        var now = (uint)Session.Zone.World.Tick;
        var cmds = new List<InputCmd>();
        for (var i = 1; i <= Math.Min(ticks, Protocol.MaxInputsPerBundle); i++)
        {
            var c = InputCmd.Empty(now + (uint)i);
            c.MoveX = x;
            c.MoveZ = z;
            cmds.Add(c);
        }
        Link.Send(Protocol.WriteInputs(_writer, cmds).Span, Channel.Unreliable);
        _server.Pump(ticks);
    }

    /// <summary>One command for the next tick: a cast at a target, or a quick-slot use.</summary>
    public void Act(byte castSlot = InputCmd.NoCast, uint target = 0, int itemSlot = -1, int ticks = 1)
    {
        var c = InputCmd.Empty((uint)Session.Zone.World.Tick + 1);
        c.CastSlot = castSlot;
        c.TargetId = target;
        // The aim point is the target's position, or zero when no entity has that id.
        c.AimPoint = Session.Zone.World.Get(target)?.Position ?? Vector3.Zero;
        // An itemSlot of -1 means no item use; any other value is cast to a byte.
        if (itemSlot >= 0) { c.UseItem = true; c.ItemSlot = (byte)itemSlot; }
        Link.Send(Protocol.WriteInputs(_writer, new[] { c }).Span, Channel.Unreliable);
        _server.Pump(ticks);
    }

    /// <summary>
    /// Clearing received packets lets later Last, Saw and ChatSeen calls see only what arrives
    /// afterwards.
    /// </summary>
    public void Clear() => Link.Received.Clear();
}
