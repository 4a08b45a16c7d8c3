namespace Cross_platform.Server.Database;

/// <summary>The public server LISTING - the one place that must be shared for clients with
/// zero configuration to find every world on the server. Worlds report their own status
/// ("I'm up, 37 online"); the public login service serves the list from what was reported - see
/// NetworkLogin.Server. A world simply isn't in the list while it's down (status age is
/// clear); addresses may be 0.0.0.0 = "use the host I connected to" (clients resolve it).
/// A single-process world can report into a plain in-memory directory; worlds that live in
/// separate processes report to (and the public login service serves from) one authoritative store.</summary>
public interface IWorldDirectory
{
    void Report(WorldStatus status);
}
