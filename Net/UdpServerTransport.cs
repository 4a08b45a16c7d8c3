using LiteNetLib;

namespace Cross_platform.Net;

/// <summary>
/// The game link: reliable UDP on LiteNetLib, listening on IPv4 and IPv6. LiteNetLib runs its
/// own socket thread but queues its events; <see cref="Poll"/> raises them on the host's thread.
/// Connection ids are LiteNetLib peer ids.
/// </summary>
public sealed class UdpServerTransport : IServerTransport
{
    public event Action<int> Connected;
    public event Action<int, string> Disconnected;
    public event ReceivedFn Received;

    readonly EventBasedNetListener _listener = new();
    readonly NetManager _net;
    readonly Dictionary<int, NetPeer> _peers = new();

    /// <summary>The bound UDP port (useful when started on port 0).</summary>
    public int Port => _net.LocalPort;

    /// <summary>Start listening on <paramref name="port"/>; throws if the port can't be bound.</summary>
    public UdpServerTransport(int port, int maxConnections, string connectionKey = "Cross_platform")
    {
        _net = new NetManager(_listener) { IPv6Enabled = true, AutoRecycle = false };

        _listener.ConnectionRequestEvent += request =>
        {
            // Only fully connected peers count, so a burst of handshakes can overshoot by a few;
            // the host's own checks don't depend on this cap being exact.
            if (_net.ConnectedPeersCount < maxConnections) request.AcceptIfKey(connectionKey);
            else request.Reject();
        };
        _listener.PeerConnectedEvent += peer =>
        {
            _peers[peer.Id] = peer;
            Connected?.Invoke(peer.Id);
        };
        _listener.PeerDisconnectedEvent += (peer, info) =>
        {
            // Peer ids are reused; only the peer that holds the id now may release it.
            if (!_peers.TryGetValue(peer.Id, out var known) || known != peer) return;
            _peers.Remove(peer.Id);
            Disconnected?.Invoke(peer.Id, info.Reason.ToString());
        };
        _listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
        {
            try
            {
                // The remaining span skips LiteNetLib's header: exactly the payload that was sent.
                if (_peers.TryGetValue(peer.Id, out var known) && known == peer)
                    Received?.Invoke(peer.Id, reader.GetRemainingBytesSpan());
            }
            finally { reader.Recycle(); }
        };

        if (!_net.Start(port))
            throw new InvalidOperationException($"Could not listen on UDP port {port}.");
    }

    public void Send(int conn, ReadOnlySpan<byte> data, Channel ch)
    {
        if (!_peers.TryGetValue(conn, out var peer)) return;
        var method = ch == Channel.ReliableOrdered ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable;
        // LiteNetLib refuses (throws) an unreliable packet bigger than one datagram; a big
        // snapshot still has to arrive, so it takes the reliable path, which fragments.
        if (method == DeliveryMethod.Unreliable && data.Length > peer.GetMaxSinglePacketSize(DeliveryMethod.Unreliable))
            method = DeliveryMethod.ReliableOrdered;
        peer.Send(data, method);
    }

    public void Disconnect(int conn)
    {
        // The peer stays mapped until LiteNetLib reports the disconnect, so Disconnected is raised once.
        if (_peers.TryGetValue(conn, out var peer)) peer.Disconnect();
    }

    public void Poll() => _net.PollEvents();

    public void Dispose()
    {
        _net.Stop();
        _peers.Clear();
    }
}
