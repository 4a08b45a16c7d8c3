namespace Cross_platform.Net;

/// <summary>How a packet travels: reliable and in order, or fire-and-forget.</summary>
public enum Channel { ReliableOrdered, Unreliable }

/// <summary>Bytes received on a connection; the span is only valid during the call.</summary>
public delegate void ReceivedFn(int conn, ReadOnlySpan<byte> data);

/// <summary>
/// A server-side link to clients. Every event is raised from <see cref="Poll"/> on the caller's
/// thread, because the host is single-threaded and must never be re-entered from a socket thread.
/// </summary>
public interface IServerTransport : IDisposable
{
    /// <summary>A new connection id is ready to use.</summary>
    event Action<int> Connected;
    /// <summary>A connection ended, with a human-readable reason.</summary>
    event Action<int, string> Disconnected;
    /// <summary>One whole packet arrived on a connection.</summary>
    event ReceivedFn Received;

    /// <summary>Send one packet; the data is copied or sent before this returns.</summary>
    void Send(int conn, ReadOnlySpan<byte> data, Channel ch);
    /// <summary>Close a connection; <see cref="Disconnected"/> follows from a later Poll.</summary>
    void Disconnect(int conn);
    /// <summary>Raise whatever happened since the last call.</summary>
    void Poll();
}
