/*
 * Checks the wire protocol and both transports. Packets are written into a ByteWriter, read back
 * from its span and compared field by field, including truncated and malformed input. The loopback
 * transport is checked for event order and for holding client-sent events until Poll. The UDP
 * server transport is driven against a real LiteNetLib client, and PollUntil pumps both sides
 * until a condition holds or five seconds pass.
 */
using System.Diagnostics;
using System.Numerics;
using Cross_platform.Net;
using Cross_platform.Shared.Packets;
using LiteNetLib;
using Xunit;

namespace Cross_platform.Tests;

public class NetTests
{
    [Fact]
    public void JsonPacketRoundTrips()
    {
        var w = Protocol.WriteJson(new ByteWriter(4), PacketType.Login,
            new CtsLoginPacket { ProtocolVersion = Protocol.Version, Username = "ann", PasswordHash = "h" });
        // Only the first Length bytes of Buffer hold the packet, so the span is cut to that length
        // before reading.
        var data = w.Buffer.AsSpan(0, w.Length);
        Assert.Equal(PacketType.Login, Protocol.Peek(data));
        var back = Protocol.ReadJson<CtsLoginPacket>(data);
        // The expected version is the literal 9, so this breaks when Protocol.Version changes.
        // Ticket was never set and must read back as an empty string, not null.
        Assert.Equal((9, "ann", "h", ""), (back.ProtocolVersion, back.Username, back.PasswordHash, back.Ticket));
        // A type byte followed by an unterminated JSON object must throw rather than yield a
        // partly filled packet.
        Assert.ThrowsAny<Exception>(() => Protocol.ReadJson<CtsLoginPacket>(new byte[] { (byte)PacketType.Login, (byte)'{' }));
    }

    [Fact]
    public void InputBundleRoundTripsAndSurvivesTruncation()
    {
        // MoveX of -127 and a negative aim coordinate check that signed values survive the
        // encoding.
        var a = new InputCmd { Tick = 7, MoveX = -127, MoveZ = 5, AimPoint = new Vector3(1.5f, -2, 3), TargetId = 42, CastSlot = 3, ItemSlot = 2, UseItem = true };
        var cmds = new List<InputCmd> { a, InputCmd.Empty(8) };
        var w = Protocol.WriteInputs(new ByteWriter(), cmds);
        // The list starts with a stale entry, so the equality below also shows that ReadInputs
        // replaces the list's contents instead of appending.
        var read = new List<InputCmd> { default };
        Protocol.ReadInputs(w.Span, read);
        Assert.Equal(cmds, read);
        // InputCmd.Empty marks "no cast" as slot 255 and leaves UseItem false.
        Assert.Equal(255, read[1].CastSlot);
        Assert.False(read[1].UseItem);

        // One byte short of two commands: only the first survives; a bare header yields none.
        Protocol.ReadInputs(w.Span[..^1], read);
        Assert.Equal(new[] { a }, read);
        Protocol.ReadInputs(w.Span[..1], read);
        Assert.Empty(read);

        // A bundle claiming 255 commands is capped.
        var many = Enumerable.Range(0, 40).Select(i => InputCmd.Empty((uint)i)).ToList();
        var bytes = Protocol.WriteInputs(w, many).Span.ToArray();
        // Byte 1 is the command count that follows the type byte. Forcing it to 255 claims far
        // more than the 40 commands written. The reader caps the count at MaxInputsPerBundle, so
        // this assertion holds only while that cap is no more than 40.
        bytes[1] = 255;
        Protocol.ReadInputs(bytes, read);
        Assert.Equal(Protocol.MaxInputsPerBundle, read.Count);
    }

    [Fact]
    public void PingPongRoundTrips()
    {
        var w = new ByteWriter();
        var stamp = Protocol.ReadPing(Protocol.WritePing(w, 0xDEADBEEF).Span);
        Assert.Equal(0xDEADBEEFu, stamp);
        // A ping carrying only its type byte reads back as stamp 0 instead of throwing.
        Assert.Equal(0u, Protocol.ReadPing(new[] { (byte)PacketType.Ping }));
        Protocol.WritePong(w, stamp, 1234);
        Assert.Equal(PacketType.StcPong, Protocol.Peek(w.Span));
        // The pong echoes the ping's stamp and carries a second value, here 1234.
        Assert.True(Protocol.ReadPong(w.Span, out var s, out var t));
        Assert.Equal((0xDEADBEEFu, 1234), (s, t));
        // Four bytes are too few for a whole pong, so ReadPong reports failure through its return
        // value.
        Assert.False(Protocol.ReadPong(w.Span[..4], out _, out _));
    }

    [Fact]
    public void LoopbackDeliversBothWaysInOrder()
    {
        using var t = new LoopbackTransport();
        var log = new List<string>();
        t.Connected += c => log.Add($"+{c}");
        t.Disconnected += (c, r) => log.Add($"-{c} {r}");
        t.Received += (c, d) => log.Add($"{c}:{d[0]}");

        // Connect returns the client end. Packets it sends are queued, and the server raises its
        // Connected and Received events only inside Poll, connection first, then packets in send
        // order.
        var a = t.Connect();
        a.Send(new byte[] { 1 });
        a.Send(new byte[] { 2 }, Channel.Unreliable);
        Assert.Empty(log); // nothing until Poll
        t.Poll();
        Assert.Equal(new[] { $"+{a.Id}", $"{a.Id}:1", $"{a.Id}:2" }, log);

        // Server-to-client sends reach the client's Received list at once, with no Poll, and each
        // keeps the channel it was sent on.
        t.Send(a.Id, new byte[] { 9 }, Channel.Unreliable);
        t.Send(a.Id, new byte[] { 8 }, Channel.ReliableOrdered);
        Assert.Equal(new[] { ((byte)9, Channel.Unreliable), ((byte)8, Channel.ReliableOrdered) },
            a.Received.Select(p => (p.Data[0], p.Channel)));

        var b = t.Connect();
        t.Poll();
        log.Clear();
        t.Disconnect(a.Id);
        b.Disconnect();
        // A second Disconnect on the same client must not raise a second event; the log below
        // expects exactly one entry per connection.
        b.Disconnect();
        // A server-side disconnect clears the client's Connected flag immediately, while the
        // server's own Disconnected event still waits for Poll.
        Assert.False(a.Connected);
        t.Poll();
        Assert.Equal(new[] { $"-{a.Id} disconnected by server", $"-{b.Id} disconnected by client" }, log);
        a.Send(new byte[] { 3 });
        t.Poll();
        // A send after disconnect produces no event, so the log stays at the two disconnect
        // entries.
        Assert.Equal(2, log.Count);
    }

    [Fact]
    public void UdpCarriesBothChannelsBothWays()
    {
        // Binding port 0 leaves the choice of a free port to the operating system; server.Port
        // exposes the port the client connects to.
        using var server = new UdpServerTransport(0, 4);
        int conn = -1;
        string gone = null;
        var got = new List<byte[]>();
        server.Connected += c => conn = c;
        server.Disconnected += (c, r) => gone = r;
        server.Received += (c, d) => got.Add(d.ToArray());

        var listener = new EventBasedNetListener();
        var client = new NetManager(listener);
        var back = new List<(byte[], DeliveryMethod)>();
        // The bytes are copied out before Recycle hands the reader back to LiteNetLib.
        listener.NetworkReceiveEvent += (p, r, ch, m) => { back.Add((r.GetRemainingBytes(), m)); r.Recycle(); };
        Assert.True(client.Start());
        try
        {
            // The connection key must match what the server transport accepts, or the peer never
            // reaches Connected and PollUntil fails on its timeout.
            var peer = client.Connect("127.0.0.1", server.Port, "Cross_platform");
            PollUntil(() => conn >= 0 && peer.ConnectionState == ConnectionState.Connected, server, client);

            peer.Send(new byte[] { 1, 2, 3 }, DeliveryMethod.ReliableOrdered);
            peer.Send(new byte[] { 4 }, DeliveryMethod.Unreliable);
            PollUntil(() => got.Count == 2, server, client);
            Assert.Contains(got, d => d.SequenceEqual(new byte[] { 1, 2, 3 }));
            Assert.Contains(got, d => d.SequenceEqual(new byte[] { 4 }));

            // The oversized unreliable packet must arrive whole, via the reliable path.
            var big = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            server.Send(conn, new byte[] { 5 }, Channel.Unreliable);
            server.Send(conn, new byte[] { 6 }, Channel.ReliableOrdered);
            server.Send(conn, big, Channel.Unreliable);
            // Arrival order across channels is not asserted, only that all three packets arrive
            // with the expected delivery methods.
            PollUntil(() => back.Count == 3, server, client);
            Assert.Contains(back, p => p.Item1.SequenceEqual(new byte[] { 5 }) && p.Item2 == DeliveryMethod.Unreliable);
            Assert.Contains(back, p => p.Item1.SequenceEqual(new byte[] { 6 }) && p.Item2 == DeliveryMethod.ReliableOrdered);
            Assert.Contains(back, p => p.Item1.SequenceEqual(big) && p.Item2 == DeliveryMethod.ReliableOrdered);

            server.Disconnect(conn);
            PollUntil(() => gone != null && peer.ConnectionState != ConnectionState.Connected, server, client);
        }
        finally { client.Stop(); }
    }

    /// <summary>
    /// Neither side raises events unless polled, so each pass pumps the server and then the client
    /// before rechecking the condition. The 5 ms sleep gives the sockets time to receive.
    /// </summary>
    static void PollUntil(Func<bool> done, UdpServerTransport server, NetManager client)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // A condition that never comes true fails the test after five seconds instead of
            // hanging it.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5), "timed out");
            server.Poll();
            client.PollEvents();
            Thread.Sleep(5);
        }
    }
}
