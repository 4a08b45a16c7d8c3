namespace Cross_platform.Server.Database;

/// <summary>Persistence for the whole game server. One instance per data folder; implementations must
/// be safe to call from many simulation threads and network threads at once.</summary>
public interface IGameStore : IDisposable
{
    /// <summary>Human-readable summary shown in the console (where the data lives, counts...).</summary>
    string Description { get; }

    /// <summary>
    /// Every sub-store hangs off this one instance, so they share the same data folder and must
    /// each tolerate concurrent calls from simulation and network threads.
    /// </summary>
    ICharacterStore Characters { get; }
    IGuildStore     Guilds     { get; }
    IBanStore       Bans       { get; }
    IAuditLog       Audit      { get; }
    ILoginTickets   Tickets    { get; }
    IWorldDirectory Worlds     { get; }
}
