namespace Cross_platform.Net;

/// <summary>
/// In-process transport for tests and local tools. Nothing is threaded: what a client does is
/// queued and raised on the server side at the next <see cref="Poll"/>, in order; what the server
/// sends lands in the client's <see cref="LoopbackClient.Received"/> list at once.
/// </summary>
public sealed class LoopbackTransport : IServerTransport
{
    public event Action<int> Connected;
    public event Action<int, string> Disconnected;
    public event ReceivedFn Received;

    readonly Dictionary<int, LoopbackClient> _clients = new();
    readonly Queue<(LoopbackClient Client, byte[] Data, string Reason)> _events = new();
    int _nextId = 1;

    /// <summary>Open a connection; the server sees it at the next Poll.</summary>
    public LoopbackClient Connect()
    {
        var c = new LoopbackClient(this, _nextId++);
        _clients[c.Id] = c;
        _events.Enqueue((c, null, null));
        return c;
    }

    public void Send(int conn, ReadOnlySpan<byte> data, Channel ch)
    {
        if (_clients.TryGetValue(conn, out var c) && c.Connected) c.Received.Add((data.ToArray(), ch));
    }

    public void Disconnect(int conn)
    {
        if (_clients.TryGetValue(conn, out var c)) Close(c, "disconnected by server");
    }

    public void Poll()
    {
        // Only what was queued before this call: a handler that disconnects someone is
        // answered at the next Poll, as a real transport would.
        for (var n = _events.Count; n > 0; n--)
        {
            var (c, data, reason) = _events.Dequeue();
            if (reason != null) { _clients.Remove(c.Id); Disconnected?.Invoke(c.Id, reason); }
            else if (data != null) Received?.Invoke(c.Id, data);
            else Connected?.Invoke(c.Id);
        }
    }

    public void Dispose()
    {
        foreach (var c in _clients.Values) c.Connected = false;
        _clients.Clear();
        _events.Clear();
    }

    internal void Enqueue(LoopbackClient c, byte[] data) => _events.Enqueue((c, data, null));

    internal void Close(LoopbackClient c, string reason)
    {
        // Either side may hang up first; the server hears of it once.
        if (!c.Connected) return;
        c.Connected = false;
        _events.Enqueue((c, null, reason));
    }
}

/// <summary>The client end of a <see cref="LoopbackTransport"/> connection.</summary>
public sealed class LoopbackClient
{
    readonly LoopbackTransport _server;

    /// <summary>The connection id the server sees.</summary>
    public int Id { get; }
    /// <summary>False once either side has hung up.</summary>
    public bool Connected { get; internal set; } = true;
    /// <summary>Everything the server sent, in order, with its channel. Tests may clear it.</summary>
    public List<(byte[] Data, Channel Channel)> Received { get; } = new();

    internal LoopbackClient(LoopbackTransport server, int id)
    {
        _server = server;
        Id = id;
    }

    /// <summary>Queue a packet for the server (copied now). Both channels are reliable and ordered here.</summary>
    public void Send(ReadOnlySpan<byte> data, Channel ch = Channel.ReliableOrdered)
    {
        if (Connected) _server.Enqueue(this, data.ToArray());
    }

    /// <summary>Hang up; the server sees it at the next Poll.</summary>
    public void Disconnect() => _server.Close(this, "disconnected by client");
}
