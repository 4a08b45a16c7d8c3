namespace Cross_platform.Server.Database;

/// <summary>Single-use, very-short-lived login tickets acting as the public front door: an
/// account verifies its password at the public login service, which mints a ticket for its
/// id and returns it, together with the server's listing, to the client. The client hands the
/// ticket to a world's TCP entry port - the id never crosses that port, and the ticket is
/// gone after one use (or expires). This is how database-backed servers avoid the
/// "connect-to-an-id, send-a-password" login that has no place on a PUBLIC internet entry
/// point - it is the design MMOs ship precisely because it keeps passwords off TCP.
/// Implementations must be safe across worlds (e.g. ride the same on-disk/remote store the
/// characters do) since any world may redeem a ticket minted by the login service.</summary>
public interface ILoginTickets
{
    /// <summary>Redeem a ticket: returns the account id once and deletes the ticket, or null
    ///     for an unknown/expired/spent ticket.</summary>
    string Redeem(string ticket);
}
