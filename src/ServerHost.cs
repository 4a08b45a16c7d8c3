using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Cross_platform.Net;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;
using Cross_platform.Server.Auth;
using Cross_platform.Server.Database;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;

namespace Cross_platform.Server;

/// <summary>
/// The game server: owns the main simulation Zone, any shared or instanced zones,
/// and the client sessions, and glues the wire protocol to the sim. Single-threaded
/// by design — everything here runs on the host's thread — EXCEPT password hashing,
/// login-ticket redemption and world-list reports, which run on background tasks;
/// a login waits in AuthInFlight and its verdict is folded in before the next tick,
/// so one awaiting session never freezes the world.
/// </summary>
public sealed class ServerHost : IDisposable
{
    public Zone Zone { get; }

    /// <summary>Every loaded zone — the main one plus any shared zones and open dungeon instances.</summary>
    public IEnumerable<Zone> AllZones
    {
        // The main zone comes first, then shared zones and dungeon instances in the order they
        // were opened; shared zones sit in _instances too.
        get { yield return Zone; foreach (var inst in _instances) yield return inst; }
    }

    /// <summary>
    /// Indexed by transport index and filled in AddTransport in the same order as _transports, so
    /// both lists always have the same length.
    /// </summary>
    readonly List<bool> _trusted = new();

    public GuildManager Guilds { get; }
    public int Tick => Zone.World.Tick;

    /// <summary>The zone a session is in (its own instance, or the world).</summary>
    Zone ZoneOf(ClientSession s) => s.Zone ?? Zone;
    public IEnumerable<ClientSession> Sessions => _sessions.Values;
    /// <summary>Shutdown announcements and anything else worth seeing in the terminal.</summary>
    public Action<string> Log { get; set; } = Console.WriteLine;
    /// <summary>How often to print a one-line status.</summary>
    public long StatusLogEveryMs { get; set; } = 60_000;

    /// <summary>Bans, held by the store and shared with the admin console.</summary>
    public Cross_platform.Server.Database.IBanStore Bans => _store.Bans;
    /// <summary>Accounts muted until a given time; kept in memory only.</summary>
    readonly Dictionary<string, DateTime> _mutes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Due is an absolute tick, compared against Tick in StepKicks.
    /// </summary>
    readonly List<(int Transport, int Connection, int Due)> _kickQueue = new();

    public const string AdminHelp = "Admin: /give <item> [n], /kick <player> [reason], /ban <player|account> [minutes] [reason], /unban <account>, /mute <player> [minutes], /unmute <player>, /announce <text>, /bans";

    static readonly HashSet<string> AdminVerbs = new() { "/give", "/kick", "/ban", "/unban", "/bans", "/mute", "/unmute", "/announce" };

    /// <summary>True for a trusted transport (the local console), an account flagged admin,
    /// or an account named in the config's admin list.</summary>
    bool IsAdmin(ClientSession s)
    {
        // The bounds check covers sessions whose transport index has no trust entry; those fall
        // through to the account checks.
        if (s.TransportIndex < _trusted.Count && _trusted[s.TransportIndex]) return true;
        // Matches the config admin list by username, ignoring case.
        return s.AccountIsAdmin || (s.Username != null && _config.Admins.Any(a => string.Equals(a, s.Username, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Whether a session is muted.</summary>
    bool IsMuted(ClientSession s, out TimeSpan left)
    {
        left = TimeSpan.Zero;
        if (s.Username == null || !_mutes.TryGetValue(s.Username, out var until)) return false;
        // Mutes are measured against UTC wall-clock time, not ticks, so they keep running while
        // the sim stalls.
        left = until - DateTime.UtcNow;
        if (left > TimeSpan.Zero) return true;
        // An expired mute is removed the first time it is checked rather than by a timer.
        _mutes.Remove(s.Username);
        return false;
    }

    IEnumerable<string> HelpLines(ClientSession s)
    {
        yield return "Chat: /w <player> <text> (whisper), /p <text> (party), /g <text> (guild).";
        yield return "Party: /invite <player>, /accept, /decline, /leave, /party.  Trade: /trade <player>.";
        yield return "Other: /quest, /guild, /craft, /stat, /pvp, /top.";
        if (IsAdmin(s)) yield return AdminHelp;
    }

    /// <summary>
    /// Run an admin command: the local console (by null) and in-game ops (by the
    /// sending session). Returns the lines to show its issuer, or null when the
    /// line isn't a recognised admin command. Everything but /bans goes to the audit log.
    /// </summary>
    public List<string>? AdminCommand(string line, ClientSession? by)
    {
        // Strips only leading slashes, so the console can send "kick x" and players "/kick x" and
        // both reach the same verb.
        var text = line.Trim().TrimStart('/');
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Joins the remaining words back with single spaces; repeated spaces in a reason are
        // collapsed.
        string Rest(int from) => string.Join(' ', parts.Skip(from));
        // A blank line or a lone slash is not a command.
        if (parts.Length == 0) return null;

        var verb = parts[0].ToLowerInvariant();
        var who = by?.Entity?.Name ?? "the server";
        var reply = new List<string>();

        switch (verb)
        {
            case "give":
                // /give adds to the issuer's own character, so the console (with no entity) cannot
                // use it.
                if (by?.Entity == null) reply.Add("Only an in-game admin can /give (to themselves).");
                else if (parts.Length < 2 || Items.Get(parts[1]) is not { } item)
                    reply.Add("Unknown item. Usage: /give <item_key> [count]");
                else
                {
                    // A missing or unparsable count gives 1; anything parsed is clamped to 1–999,
                    // so "/give potion 5000" gives 999.
                    var count = parts.Length > 2 && int.TryParse(parts[2], out var n) ? Math.Clamp(n, 1, 999) : 1;
                    var res = ZoneOf(by).World.GiveItem(by.Entity, item.Id, count);
                    if (res != ItemError.None) reply.Add($"Couldn't give {item.DisplayName}: {res}");
                    else
                    {
                        SendInventory(by);
                        reply.Add($"Gave {count}x {item.DisplayName}.");
                    }
                }
                break;

            case "kick":
                if (parts.Length < 2) { reply.Add("Usage: /kick <player> [reason]"); break; }
                var victim = FindInWorld(parts[1]);
                if (victim == null) { reply.Add($"No player named '{parts[1]}' is online."); break; }
                var why = parts.Length > 2 ? Rest(2) : "no reason given";
                Kick(victim, $"You were kicked by {who}: {why}");
                reply.Add($"Kicked {Name(victim)}.");
                Log($"[Admin] {who} kicked {Name(victim)} ({why})");
                break;

            case "ban":
                if (parts.Length < 2) { reply.Add("Usage: /ban <player|account> [minutes] [reason]"); break; }
                // An online character or account name is tried first, then a stored account, so
                // offline accounts can also be banned.
                var account = FindInWorld(parts[1])?.Username ?? _db.GetAccount(parts[1])?.Username;
                if (account == null) { reply.Add($"No player or account named '{parts[1]}'."); break; }
                // Only in-game issuers are stopped from banning their own account; the console has
                // no account.
                if (by != null && string.Equals(account, by.Username, StringComparison.OrdinalIgnoreCase))
                {
                    reply.Add("You can't ban yourself.");
                    break;
                }
                var at = 2;
                // A positive number in the third word is the duration in minutes and the reason
                // starts after it; otherwise that word is part of the reason and the ban is
                // permanent.
                TimeSpan? forHowLong = parts.Length > 2 && int.TryParse(parts[2], out var minutes) && minutes > 0
                    ? TimeSpan.FromMinutes(minutes) : null;
                if (forHowLong != null) at = 3;
                var reason = parts.Length > at ? Rest(at) : "no reason given";
                Bans.Add(account, forHowLong, reason, who);
                var when = forHowLong is { } f ? $"for {Describe(f)}" : "permanently";
                // Kick any character they're playing right now; essential for a permanent ban.
                foreach (var s in _sessions.Values.ToList())
                    if (string.Equals(s.Username, account, StringComparison.OrdinalIgnoreCase))
                        Kick(s, $"You were banned {when} by {who}: {reason}");
                reply.Add($"Banned {account} {when}.");
                Log($"[Admin] {who} banned {account} {when} ({reason})");
                break;

            case "unban":
                if (parts.Length < 2) { reply.Add("Usage: /unban <account>"); break; }
                reply.Add(Bans.Remove(parts[1]) ? $"Unbanned {parts[1]}." : $"{parts[1]} isn't banned.");
                break;

            case "bans":
                var bans = Bans.All.ToList();
                if (bans.Count == 0) reply.Add("Nobody is banned.");
                foreach (var b in bans)
                    reply.Add($"{b.Account}: {(b.Until is { } u ? $"until {u.ToLocalTime():g}" : "permanent")} — {b.Reason} (by {b.By})");
                break;

            case "mute":
                if (parts.Length < 2) { reply.Add("Usage: /mute <player> [minutes]"); break; }
                var muted = FindInWorld(parts[1]);
                if (muted?.Username == null) { reply.Add($"No player named '{parts[1]}' is online."); break; }
                // Without a positive minute count the mute lasts 10 minutes.
                var forMin = parts.Length > 2 && int.TryParse(parts[2], out var m) && m > 0 ? m : 10;
                // A second mute replaces the first expiry rather than adding to it.
                _mutes[muted.Username] = DateTime.UtcNow.AddMinutes(forMin);
                System(muted, $"You've been muted for {Describe(TimeSpan.FromMinutes(forMin))} by {who}.");
                reply.Add($"Muted {Name(muted)} for {forMin} min.");
                Log($"[Admin] {who} muted {Name(muted)} for {forMin} min");
                break;

            case "unmute":
                if (parts.Length < 2) { reply.Add("Usage: /unmute <player>"); break; }
                var was = FindInWorld(parts[1]);
                // Falls back to the typed name so a player who is offline can still be unmuted by
                // account name.
                var name = was?.Username ?? parts[1];
                reply.Add(_mutes.Remove(name) ? $"Unmuted {parts[1]}." : $"{parts[1]} isn't muted.");
                if (was != null) System(was, "You can chat again.");
                break;

            case "say":
            // "say" is also accepted here, although AdminVerbs does not include it, so in game it
            // never reaches this method.
            case "announce":
                if (parts.Length < 2) { reply.Add("Usage: /announce <text>"); break; }
                Announce(Rest(1));
                break;

            default:
                return null;
        }

        // /bans only reads, so it is not written to the audit log.
        if (verb != "bans")
            Audit.Write("admin." + verb, by?.AccountId, by?.CharacterId, new { who, command = text, reply });
        return reply;
    }

    static string Name(ClientSession s) => s.Entity?.Name ?? s.Username ?? "?";
    /// <summary>
    /// Picks the largest unit of at least one: 90 minutes shows as "1.5 hours", 2 days as "2 days",
    /// and anything under a minute rounds up to "1 min".
    /// </summary>
    static string Describe(TimeSpan d)
        => d.TotalDays >= 1 ? $"{d.TotalDays:0.#} days" : d.TotalHours >= 1 ? $"{d.TotalHours:0.#} hours" : $"{Math.Max(1, (int)Math.Round(d.TotalMinutes))} min";

    /// <summary>Tell a session why it's going, end it, then drop the connection a beat later so the message lands.</summary>
    void Kick(ClientSession s, string message)
    {
        // The kick message must go out before EndSession, because EndSession clears Online and
        // SendTo drops anything sent to a session that is no longer online.
        SendJson(s, PacketType.StcKicked, new StcKickedPacket { Message = message });
        // Transport and connection are copied out first so the delayed disconnect still knows
        // where to hang up after the session has been torn down and removed from the session map.
        var transport = s.TransportIndex;
        var connection = s.Connection;
        EndSession(s, "kicked");
        // The connection itself stays open for KickDelayTicks so the reliable kick message can
        // reach the client; StepKicks closes it once that tick arrives.
        _kickQueue.Add((transport, connection, Tick + KickDelayTicks));
    }

    void StepKicks()
    {
        // Walks backwards so RemoveAt(i) never shifts an entry that has not been visited yet.
        for (var i = _kickQueue.Count - 1; i >= 0; i--)
            if (Tick >= _kickQueue[i].Due)
            {
                // The session is already ended by now; only the transport-level connection is
                // closed here.
                _transports[_kickQueue[i].Transport].Disconnect(_kickQueue[i].Connection);
                _kickQueue.RemoveAt(i);
            }
    }

    // --- rate budget (networking.md + security.md: "a rate budget per connection", checked in the receive path) ---
    //
    // These exist so a hostile client can't wedge the server by flooding it. Inputs get their own generous budget
    // (20 a second is normal and adaptive sending raises the rate); everything else is kept deliberately small,
    // because no legitimate client sends ten things-to-the-server a second.

    public const int InputBudget = 90;
    public const int PacketBudget = 40;
    public const int ByteBudget = 32 * 1024;
    public const int MaxJsonPacket = 8 * 1024;
    /// <summary>
    /// Ticks(0.3f) at 30 Hz comes to roughly nine ticks between the kick message and the
    /// disconnect.
    /// </summary>
    static readonly int KickDelayTicks = SimConfig.Ticks(0.3f); // enough for the kick message to reach the client
    public const int ChatBudget = 6;       // chat lines per rolling five seconds
    public const int MaxFailedLogins = 5;  // before the connection is dropped, not just rebuffed

    bool WithinBudget(ClientSession s, PacketType type, int bytes)
    {
        // Integer division groups ticks into one-second buckets at 30 Hz, so ticks 0–29 share a
        // bucket, ticks 30–59 the next, and so on; all counters reset when the bucket changes.
        var second = Tick / 30; // the simulation is 30 Hz
        if (s.BudgetSecond != second)
        {
            s.BudgetSecond = second;
            s.PacketsThisSecond = s.InputsThisSecond = s.BytesThisSecond = 0;
        }
        // Inputs and pings are exempt from the size cap; any other packet above MaxJsonPacket (8
        // KiB) counts as flooding on its own, without any budget being reached.
        if (type != PacketType.Input && type != PacketType.Ping && bytes > MaxJsonPacket)
        {
            Flooding(s, $"a {bytes} B packet");
            return false;
        }
        // Inputs are counted separately and never add to the byte total, so a steady input stream
        // cannot use up the JSON packet or byte budget.
        if (type == PacketType.Input) s.InputsThisSecond++; else { s.PacketsThisSecond++; s.BytesThisSecond += bytes; }

        // Each budget is checked after counting, so the packet that reaches exactly the limit is
        // still accepted and the next one is dropped.
        if (s.InputsThisSecond <= InputBudget && s.PacketsThisSecond <= PacketBudget && s.BytesThisSecond <= ByteBudget)
            return true;

        // Over budget. Drop it; if that keeps happening the client is misbehaving or hostile — hang up cleanly.
        if (s.InputsThisSecond > InputBudget * 4 || s.PacketsThisSecond > PacketBudget * 4 || s.BytesThisSecond > ByteBudget * 4)
            Flooding(s, $"{s.InputsThisSecond} inputs, {s.PacketsThisSecond} packets, {s.BytesThisSecond} B in a second");
        // A dropped packet is simply ignored; the client gets no reply for it.
        return false;
    }

    /// <summary>Disconnect a connection that's flooding; the message lands so the client knows why.</summary>
    void Flooding(ClientSession s, string what)
    {
        // A connection that is already being kicked can keep sending until it is actually
        // disconnected; this guard stops a second kick and a second log line.
        if (!s.Online) return;
        Log($"[Abuse] {Name(s)} (connection {s.Id}) kicked for flooding: {what}");
        Kick(s, "Disconnected: too much traffic from your game.");
    }

    /// <summary>Chat rate limit + the mute gate. Returns false (and tells the sender why) when nothing should be sent.</summary>
    bool ChatAllowed(ClientSession s)
    {
        // An expired mute is removed inside IsMuted, so after it runs out the next chat line goes
        // through with no extra step.
        if (IsMuted(s, out var left)) { System(s, "You're muted for " + Describe(left) + " more."); return false; }
        var now = Tick;
        // Keeps a rolling five-second window: timestamps older than Ticks(5f) are removed before
        // counting, so six lines are allowed in any five seconds.
        s.RecentChat.RemoveAll(t => now - t > SimConfig.Ticks(5f));
        // The rejected line is not recorded, so repeated tries while over the limit do not push
        // the window further out.
        if (s.RecentChat.Count >= ChatBudget) { System(s, "You're sending messages too fast."); return false; }
        s.RecentChat.Add(now);
        return true;
    }

    // --- client-input sanity (security.md: every client value is validated server-side, none trusted) ---

    static void Sanitize(ref InputCmd c)
    {
        // Non-finite aim coordinates become the origin, so the sim never gets NaN or infinity.
        if (!float.IsFinite(c.AimPoint.X) || !float.IsFinite(c.AimPoint.Y) || !float.IsFinite(c.AimPoint.Z))
            c.AimPoint = Vector3.Zero;                       // NaN aim targets the sim can't reason about
        // Slots 0–5 are real cast slots and 255 means "no cast"; any other value is turned into
        // 255 instead of being passed on.
        if (c.CastSlot >= 6 && c.CastSlot != 255) c.CastSlot = 255; // unknown slot = "no cast"
        // Only item slots 0–2 are valid; anything higher falls back to slot 0.
        if (c.ItemSlot > 2) c.ItemSlot = 0;
        // sbyte runs from -128 to 127, so -128 is the only value with no positive mirror; moving
        // it to -127 keeps left and right movement the same size.
        if (c.MoveX == sbyte.MinValue) c.MoveX = sbyte.MinValue + 1; // a full -128 normalizes to +127 ≈ 1.008; clamp lightly
        if (c.MoveZ == sbyte.MinValue) c.MoveZ = sbyte.MinValue + 1;
    }

    /// <summary>
    /// Begin the async ticket redemption (a blocking DB round trip must not freeze the
    /// world). CompleteTickets folds the named account in once it returns; an expired
    /// ticket is treated exactly like a bad login.
    /// </summary>
    void StartTicketCheck(ClientSession s, string ticket)
    {
        // Set before the task starts so HandleLogin refuses a second attempt while this one is
        // still pending.
        s.AuthInFlight = true;
        // Read here on the host thread; the task only ever uses this local copy.
        var tickets = _store.Tickets!;
        _pendingTickets.Add((s, Task.Run(() =>
        {
            var accountId = tickets.Redeem(ticket);
            // The account lookup runs on the background task as well, so neither database call
            // blocks the tick.
            return accountId == null ? null : _db.GetAccountById(accountId);
        })));
    }

    void CompleteTickets(bool wait)
    {
        if (_pendingTickets.Count == 0) return;
        // Only Pump passes wait=true; live ticks fold in whatever has already finished and leave
        // the rest for a later tick. A faulted check is a failed sign-in below, not an error here.
        if (wait) try { Task.WaitAll(_pendingTickets.Select(p => p.Check).ToArray()); } catch (AggregateException) { }
        for (var i = 0; i < _pendingTickets.Count; i++)
        {
            var (s, task) = _pendingTickets[i];
            if (!task.IsCompleted) continue;
            // i-- makes up for the removal so the next entry is not skipped.
            _pendingTickets.RemoveAt(i--);
            // Cleared even when the session has gone offline, so the flag never stays stuck on.
            s.AuthInFlight = false;
            // A connection that closed while the ticket was checked is dropped here with no reply.
            if (!s.Online) continue;
            if (task.Exception is { } failed) Log("[Auth] ticket check failed: " + failed.InnerException?.Message);

            // A faulted task and a ticket that named no account are handled the same way: both
            // count as a failed sign-in.
            var account = task is { IsCompletedSuccessfully: true, Result: { } found } ? found : null;
            if (account == null)
            {
                s.FailedLogins++;
                SendJson(s, PacketType.StcLoginResult, new StcLoginResultPacket { Success = false, Message = "Your sign-in expired. Sign in again." });
                // After MaxFailedLogins (5) failures the connection is kicked, not just refused.
                if (s.FailedLogins >= MaxFailedLogins) Kick(s, "Too many failed sign-ins.");
                continue;
            }
            // The ban is checked after redemption because the account name is only known once the
            // ticket resolves.
            if (Bans.Active(account.Username) is { } ban)
            {
                var exp = ban.Until is { } u ? $" until {u.ToLocalTime():g}" : "";
                SendJson(s, PacketType.StcLoginResult, new StcLoginResultPacket { Success = false, Message = $"This account is banned{exp}: {ban.Reason}" });
                // A banned ticket login does not count toward FailedLogins.
                continue;
            }
            FinishLogin(s, account);
        }
    }

    /// <summary>
    /// Begin verifying a password off-thread (BCrypt is slow). Every completed check is
    /// folded in by CompleteAuth on this thread, before the next tick; the session's
    /// state can have changed by then, so the fold re-checks each. A legacy credential
    /// hashed at a lower cost upgrades to a proper hash as it's verified.
    /// </summary>
    void StartPasswordCheck(ClientSession s, AccountModel account, string passwordHash)
    {
        s.AuthInFlight = true;
        // The stored hash is copied out on this thread so the background task never reads the
        // account object.
        var stored = account.PasswordHash;
        _pendingAuth.Add(new PendingAuth
        {
            Session = s, Account = account,
            Check = Task.Run(() =>
            {
                try
                {
                    // Verify throws on a malformed stored hash; the catch below turns that into a
                    // plain failed login.
                    if (BCrypt.Net.BCrypt.Verify(passwordHash, stored))
                        return (true, BCrypt.Net.BCrypt.PasswordNeedsRehash(stored, 10)
                            ? BCrypt.Net.BCrypt.HashPassword(passwordHash, 10)
                            : (string?)null);
                }
                catch { } // malformed stored hash → just a failed login
                // Either the password is wrong or the stored hash could not be read; in both cases
                // no new hash is returned.
                return (false, (string?)null);
            }),
        });
    }

    /// <summary>Hash a first-login password off-thread; CompleteAuth creates the account then.</summary>
    void StartRegistration(ClientSession s, string username, string passwordHash)
    {
        s.AuthInFlight = true;
        _pendingAuth.Add(new PendingAuth
        {
            Session = s, Account = new AccountModel { Username = username }, Register = true,
            Check = Task.Run(() => (true, (string?)BCrypt.Net.BCrypt.HashPassword(passwordHash, 10))),
        });
    }

    /// <summary>
    /// Fold finished password checks. <paramref name="wait"/> blocks for any still in
    /// flight — reserved for the tests' Pump (which must be sim-exact);
    /// live ticks pass false and never stall.
    /// </summary>
    void CompleteAuth(bool wait)
    {
        // Ticket logins are folded in first, then password checks, in the same call.
        CompleteTickets(wait);
        if (_pendingAuth.Count == 0) return;
        if (wait) Task.WaitAll(_pendingAuth.Select(p => p.Check).ToArray());
        for (var i = 0; i < _pendingAuth.Count; i++)
        {
            var p = _pendingAuth[i];
            if (!p.Check.IsCompleted) continue;
            // i-- makes up for the removal so the next pending check is not skipped.
            _pendingAuth.RemoveAt(i--);
            var s = p.Session;
            s.AuthInFlight = false;
            if (!s.Online) continue; // disconnected while hashing
            // A task that faulted or was cancelled is read as a failed check with no new hash.
            var (ok, newHash) = p.Check.IsCompletedSuccessfully ? p.Check.Result : (false, null);

            if (p.Register)
            {
                // Re-check: another connection may have grabbed the name while we hashed.
                if (newHash == null || _db.GetAccount(p.Account.Username) != null)
                    SendJson(s, PacketType.StcLoginResult, new StcLoginResultPacket { Success = false, Message = "Try again." });
                else
                {
                    // The account is written on the host thread, so the existence check and the
                    // create cannot be interleaved by another fold.
                    _db.CreateAccount(p.Account.Username, newHash, out var created);
                    Log($"[Auth] registered {p.Account.Username}");
                    Audit.Write("account.register", created.AccountId, null, new { account = created.Username, method = "game" });
                    FinishLogin(s, created);
                }
            }
            else if (ok)
            {
                // Only a successful check against a lower-cost hash returns a new one; it is saved
                // before FinishLogin.
                if (newHash != null)
                {
                    p.Account.PasswordHash = newHash;
                    _db.SaveAccount(p.Account);
                    Log($"[Auth] {p.Account.Username}: legacy password hash upgraded");
                }
                FinishLogin(s, p.Account);
            }
            else
            {
                s.FailedLogins++;
                SendJson(s, PacketType.StcLoginResult, new StcLoginResultPacket { Success = false, Message = "Invalid username or password." });
                // Same limit as ticket logins: the fifth failure on one connection kicks it.
                if (s.FailedLogins >= MaxFailedLogins) Kick(s, "Too many failed sign-ins.");
            }
        }
    }

    /// <summary>
    /// One pending password check or registration; Account is a placeholder holding only the
    /// username when Register is true.
    /// </summary>
    sealed class PendingAuth
    {
        public required ClientSession Session;
        public required AccountModel Account;
        public required Task<(bool Ok, string? NewHash)> Check;
        public bool Register;
    }

    readonly List<PendingAuth> _pendingAuth = new();
    /// <summary>
    /// Web-login ticket redemptions, off-thread. Each completed one is folded in from
    /// CompleteAuth on this thread — never touched elsewhere.
    /// </summary>
    readonly List<(ClientSession Session, Task<AccountModel?> Check)> _pendingTickets = new();

    readonly List<IServerTransport> _transports = new();
    readonly Dictionary<(int, int), ClientSession> _sessions = new();
    readonly ByteWriter _writer = new();
    readonly List<InputCmd> _inputScratch = new();
    /// <summary>Wall-clock cost of the ticks since the last status line.</summary>
    double _tickMsSum, _tickMsMax;
    int _tickCount;
    /// <summary>The world-list report in flight, so slow reports can't pile up.</summary>
    Task? _worldReport;
    int _nextSessionId = 1;
    readonly ConcurrentQueue<Action<ServerHost>> _commands = new();
    readonly List<Zone> _instances = new();
    readonly List<Instance> _instanceInfo = new();
    readonly Dictionary<string, Zone> _shared = new(StringComparer.OrdinalIgnoreCase);
    public PartyManager Parties { get; } = new();

    /// <summary>
    /// Convenience constructor: wraps the character database in a JSON store under the configured
    /// data directory.
    /// </summary>
    public ServerHost(ServerConfig config, CharacterDatabase db) : this(config, new JsonGameStore(config.DataDirectory, db)) { }

    /// <summary>How close a player must stand to a vendor to buy or sell.</summary>
    const float NpcInteractRange = 4f;

    readonly ServerConfig _config;

    /// <summary>Character persistence.</summary>
    readonly Cross_platform.Server.Database.IGameStore _store;
    readonly Cross_platform.Server.Database.ICharacterStore _db;
    readonly Cross_platform.Server.Database.CharacterSaver _saver;
    public const float PortalRadius = 2f;
    static readonly int PortalCooldownTicks = SimConfig.Ticks(3f);
    public const float TradeRange = 8f;
    public const int MaxTradeItems = 8;
    public static readonly int InstanceIdleTicks = SimConfig.Ticks(60f);

    public ServerHost(ServerConfig config, IGameStore store)
    {
        _config = config;
        _store = store;
        _db = store.Characters;
        // The saver writes characters off the tick; its log callback goes through the current Log,
        // so replacing Log later also changes where saver messages go.
        _saver = new CharacterSaver(_db, m => Log(m));
        Zone = new Zone(MapRegistry.Load(config.MapName), config);
        Guilds = new GuildManager(store.Guilds);
    }

    public IAuditLog Audit => _store.Audit;

    /// <summary>
    /// Register a transport (loopback or network). The server owns dispatch; the
    /// transport just delivers connect/disconnect and received bytes.
    /// <paramref name="trusted"/> marks a transport that's only reachable from the
    /// machine running the process — the local CLI console, never the game link.
    /// Admin commands require a trusted transport unless the account is an admin.
    /// </summary>
    public int AddTransport(IServerTransport t, bool trusted = false)
    {
        // The index is taken before adding, so it equals this transport's position in both
        // _transports and _trusted.
        var index = _transports.Count;
        _transports.Add(t);
        _trusted.Add(trusted);

        // The handlers capture the index so every event from this transport is keyed by
        // (transport, connection).
        t.Connected += conn => OnConnected(index, conn);
        t.Disconnected += (conn, reason) => OnDisconnected(index, conn, reason);
        t.Received += (conn, data) => OnReceived(index, conn, data);
        return index;
    }

    public void Run(CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        double nextTickTime = 0;
        const double tickDt = 1.0 / 30.0;               // config.js tickRate
        var nextStatus = 0L;

        // Reports once at startup so the server is listed before the first report tick.
        ReportWorld();
        while (!ct.IsCancellationRequested)
        {
            PollTransports();

            var now = clock.Elapsed.TotalSeconds;
            var safety = 0;
            // Catches up at most five ticks per loop pass so a slow tick cannot hold up transport
            // polling forever.
            while (now >= nextTickTime && safety++ < 5)
            {
                var t0 = Stopwatch.GetTimestamp();
                TickOnce();
                var ms = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
                _tickMsSum += ms;
                _tickCount++;
                if (ms > _tickMsMax) _tickMsMax = ms;
                nextTickTime += tickDt;
            }
            // After falling more than a second behind, the missed ticks are dropped instead of
            // being run one after another.
            if (now - nextTickTime > 1.0) nextTickTime = now; // don't spiral after a stall

            // The first status line comes after StatusLogEveryMs, since nextStatus starts at zero.
            if (clock.ElapsedMilliseconds - nextStatus > StatusLogEveryMs)
            {
                nextStatus = clock.ElapsedMilliseconds;
                Log($"[Server] tick {Tick}, {_sessions.Count} session(s), tick avg {(_tickCount > 0 ? _tickMsSum / _tickCount : 0):0.00} ms max {_tickMsMax:0.0} ms, {GC.GetTotalMemory(false) / (1024 * 1024)} MB managed");
                _tickMsSum = _tickMsMax = 0;
                _tickCount = 0;
            }

            // Sleep until shortly before the next tick instead of spinning — the
            // loopback transport never blocks, so a tight loop pins a whole core.
            var sleepUntil = nextTickTime;
            // Sleeps only when more than 2 ms remain before the next tick; closer than that it
            // yields so the tick is not missed by a full sleep.
            if (sleepUntil - clock.Elapsed.TotalSeconds > 0.002)
                Thread.Sleep(1);
            else
                Thread.Yield();
        }
        // Queues a save of every session, then waits up to 30 seconds for the saver to write them
        // before reporting.
        SaveAll();
        var done = _saver.Flush(TimeSpan.FromSeconds(30)); // shutdown is not latency-critical
        Log(done
            ? $"[Server] saved {_sessions.Count} character(s) on shutdown"
            : $"[Server] WARNING: {_saver.Backlog} character save(s) not written on shutdown (store unreachable)");
    }

    /// <summary>Run a number of ticks synchronously (used by tests).</summary>
    public void Pump(int ticks = 1)
    {
        for (var i = 0; i < ticks; i++)
        {
            PollTransports();
            // Waits for every pending login, so the results are known inside this tick.
            CompleteAuth(true); // tests assert on logins the instant Pump returns — keep that exact
            TickOnce();
        }
        PollTransports();
        CompleteAuth(true);
        // Blocks until queued saves are written.
        _saver.Flush(); // tests read the store back the instant Pump returns
    }

    /// <summary>
    /// Run queued commands and poll every transport. Public so a host main loop can
    /// drain commands while it waits in real time for the next tick.
    /// </summary>
    public void PollTransports()
    {
        while (_commands.TryDequeue(out var cmd)) cmd(this);
        foreach (var t in _transports) t.Poll();
    }

    /// <summary>
    /// Thread-safe: queue work for the host's thread from any thread. The admin console uses this
    /// so the server's single-threaded invariant holds against console threads.
    /// </summary>
    public void Post(Action<ServerHost> command) => _commands.Enqueue(command);

    public void TickOnce()
    {
        // Folds in only logins that have already finished; anything still pending waits for a
        // later tick.
        CompleteAuth(false); // never stall a tick on a DB round trip
        // Kicks are stepped here as well as in polling, so a kicked connection is closed even when
        // it sends nothing.
        StepKicks();         // a queued kick fires within ~0.3 s even if no packets are flowing
        // Every zone steps once per server tick, so shared zones and instances stay on the same
        // tick count as the main zone.
        foreach (var zone in AllZones) zone.Tick(SendTo);
        StepInstances();
        // Kill events are read after every zone has ticked, so kills from this tick are announced
        // in this tick.
        AnnouncePvpKills();
        PushQuestProgress();
        // Every 15 ticks, which is twice a second at 30 Hz.
        if (Tick % 15 == 0)
        {
            ExpirePartyGrace();
            PushPartyRosters();
            StepTrades();
        }
        // Tick 0 also counts as a multiple, so a save and a report can fire on the very first
        // tick.
        if (Tick % SaveIntervalTicks == 0) SaveAll();
        if (Tick % WorldReportTicks == 0) ReportWorld();
    }

    public static readonly int WorldReportTicks = SimConfig.Ticks(10f);

    /// <summary>
    /// Publish this server to the server browser. Fire and forget on a thread-pool
    /// task: the snapshot is taken here on the sim thread, the slow report happens
    /// off it, and a report still in flight skips the next slot.
    /// </summary>
    void ReportWorld()
    {
        var directory = _store.Worlds;
        // Reporting is off when there is no directory or no public host is set.
        if (directory == null || _config.PublicHost.Length == 0) return;
        // While one report is still running the next slot is skipped, so at most one report is
        // ever in flight.
        if (_worldReport is { IsCompleted: false }) return; // the last report is still out

        var inGame = 0;
        // Only sessions in the world are counted as players; sessions in the lobby or signing in
        // are not.
        foreach (var session in _sessions.Values)
            if (session.State == SessionState.InWorld) inGame++;

        // PublicHost is deliberately NOT the listener's bind address: behind NAT the
        // host is the public IP and Port the forwarded one — the server reports what the client dials.
        var status = new WorldStatus(_config.ServerName, _config.PublicHost, _config.Port,
            9, inGame, _config.MaxConnections);

        _worldReport = Task.Run(() =>
        {
            try { directory.Report(status); }
            catch (Exception e) { Log("[Server] world list report failed: " + e.Message); }
        });
    }

    /// <summary>PvP kills between two players are broadcast server-wide.</summary>
    void AnnouncePvpKills()
    {
        foreach (var zone in AllZones) foreach (var ev in zone.World.Events)
        {
            if (ev.Type != SimEventType.Kill) continue;
            // Brain must be null so only player-controlled killers count; a player entity with a
            // brain is not announced.
            if (zone.World.Get(ev.A) is not { Kind: EntityKind.Player, Brain: null } killer) continue;
            // A player who killed themselves is not announced.
            if (zone.World.Get(ev.B) is not { Kind: EntityKind.Player } victim || victim == killer) continue;
            Broadcast(PacketType.StcChatMessage, new StcChatMessagePacket
            {
                Channel = ChatChannel.System, SenderName = "",
                Text = $"{killer.Name} slew {victim.Name} in combat. ({killer.PvpKills} kills, {killer.Bounty} bounty)",
            });
            // Both inventories may have changed.
            foreach (var s in _sessions.Values)
                if (ReferenceEquals(s.Entity, killer) || ReferenceEquals(s.Entity, victim))
                    SendInventory(s);
        }
    }

    /// <summary>
    /// After any tick where a player's quest count went up (kills, pickups, NPC talk):
    /// push their inventory once, so the quest tracker updates. Watching the event stream
    /// keeps the push cost proportional to actual progress, not peer count.
    /// </summary>
    void PushQuestProgress()
    {
        HashSet<(Zone Zone, uint Entity)>? hits = null;
        foreach (var z in AllZones) foreach (var ev in z.World.Events)
        {
            if (ev.Type != SimEventType.QuestProgress
                && (ev.Type != SimEventType.AbilityCast || ev.Ability == 0)) continue;
            hits ??= new();
            // Each entity is pushed at most once per tick even when it has several events.
            if (!hits.Add((z, ev.A))) continue;
            foreach (var s in _sessions.Values)
                if (s.Zone == z && s.Entity?.Id == ev.A) SendInventory(s);
        }
    }

    /// <summary>Push each grouped player's roster; push an empty one to players who just left a party.</summary>
    void PushPartyRosters()
    {
        foreach (var s in _sessions.Values)
        {
            // Offline members still appear in others' rosters but have nothing to push to.
            if (s.Entity == null) continue; // not in world
            var members = Parties.MembersOf(s);
            if (members == null)
            {
                // The empty roster is sent only once after leaving; RosterSent stops it from going
                // out every pass.
                if (s.RosterSent)
                {
                    SendJson(s, PacketType.StcPartyRoster, new StcPartyRosterPacket());
                    s.RosterSent = false;
                }
                continue;
            }
            var roster = new StcPartyRosterPacket();
            for (var i = 0; i < members.Count; i++)
            {
                var e = members[i].Entity;
                if (e != null)
                    roster.Members.Add(new PartyMemberDto
                    {
                        EntityId = e.Id, Name = e.Name, Level = e.Level,
                        Hp = e.Hp, MaxHp = e.MaxHp, Mana = e.Mana, MaxMana = e.MaxMana,
                        Dead = e.Dead, IsLeader = i == 0,
                    });
                else if (Parties.IsOffline(members[i]) && members[i].Character is { } c)
                    roster.Members.Add(new PartyMemberDto
                    {
                        Name = c.Name, Level = c.Level, IsLeader = i == 0, Offline = true,
                    });
            }
            SendJson(s, PacketType.StcPartyRoster, roster);
            s.RosterSent = true;
        }
    }

    /// <summary>
    /// Ticks(60f) at 30 Hz comes to 1800 ticks between routine saves.
    /// </summary>
    public static readonly int SaveIntervalTicks = SimConfig.Ticks(60f); // one minute

    public void SaveAll()
    {
        foreach (var s in _sessions.Values) SaveSession(s);
    }

    /// <summary>
    /// Sync a session's entity into its character, then hand it to the saver,
    /// which writes it without blocking the tick.
    /// </summary>
    void SaveSession(ClientSession s)
    {
        // Only a session that has entered the world with a character is saved; lobby sessions have
        // nothing to save.
        if (s.Entity == null || s.AccountId == null || s.Character == null) return;
        // The live entity is copied into the character first so the save has current position,
        // stats and inventory.
        Zone.CaptureCharacter(s.Entity, s.Character);
        // An empty zone name means the main world; LoginPlacement reads this back.
        s.Character.ZoneName = s.Zone?.Map.Name ?? ""; // where to put them back on login
        _saver.Save(s.AccountId, s.Character);
    }

    // --- low-level send helpers ---

    void SendTo(ClientSession s, ReadOnlySpan<byte> data, Channel ch)
    {
        // Also stops sends to sessions that EndSession has already closed.
        if (!s.Online) return; // kicked (or closed) — nothing left to reach
        _transports[s.TransportIndex].Send(s.Connection, data, ch);
    }

    void SendJson<T>(ClientSession s, PacketType type, T payload)
    {
        // The shared writer is reused for every packet, which relies on everything running on the
        // host thread.
        var w = Protocol.WriteJson(_writer, type, payload);
        SendTo(s, w.Buffer.AsSpan(0, w.Length), Channel.ReliableOrdered);
    }

    sealed class Instance
    {
        public required Zone Zone;
        public required string Dungeon;
        public uint PartyId;             // owner: who else may join this instance...
        public string? SoloCharacterId;  // ...or the solo character when not partied
        /// <summary>
        /// -1 means "someone is inside"; otherwise it holds the tick the instance was first seen
        /// empty.
        /// </summary>
        public int EmptySinceTick = -1;  // countdown while nobody's inside
    }

    void System(ClientSession s, string text)
    {
        SendJson(s, PacketType.StcSystemMessage, new StcSystemMessagePacket { Text = text });
    }

    // --- connection lifecycle ---

    void OnConnected(int transport, int conn)
    {
        // Session ids only grow and are never reused while the process runs.
        var s = new ClientSession(_nextSessionId++, transport, conn);
        _sessions[(transport, conn)] = s;
        Log($"[Server] connection {s.Id} opened");
    }

    void OnDisconnected(int transport, int conn, string reason)
    {
        if (_sessions.TryGetValue((transport, conn), out var s)) EndSession(s, reason);
    }

    /// <summary>Tear a session out of the world and persist it. Idempotent.</summary>
    void EndSession(ClientSession s, string reason)
    {
        // Makes the method idempotent: Kick and the transport's later Disconnected event both
        // reach here, and only the first does anything.
        if (!s.Online) return;
        s.Online = false;
        _sessions.Remove((s.TransportIndex, s.Connection));
        var who = s.Entity?.Name ?? s.Username ?? "?";
        // The trade is cancelled before saving so no half-open offer is left behind.
        CancelTrade(s, who + " left.");
        // Removes only requests where this session is the invitee; requests it sent to others stay
        // in the map.
        _tradeRequests.Remove(s);

        // Saved before leaving the party and the zone, while the entity still exists.
        SaveSession(s);
        if (s.PartyId != 0)
        {
            // A grouped PLAYER going offline starts the grace clock (networking.md) —
            // the party survives, so a reconnect inside the window restores membership.
            // A session that never entered the world just leaves.
            if (s.Entity != null)
            {
                // Grace applies only to characters in the world; the party keeps the member while
                // the window lasts.
                Parties.GoOffline(s, Tick);
                // The member list still includes this session, so it is skipped by reference.
                foreach (var m in Parties.MembersOf(s) ?? Array.Empty<ClientSession>())
                    if (!ReferenceEquals(m, s)) System(m, who + " lost connection.");
            }
            else
            {
                foreach (var m in Parties.Leave(s)) System(m, who + " left the party.");
            }
        }
        // Removing the player from its zone comes last because the save and party steps above
        // still read the entity.
        s.Zone?.RemovePlayer(s);
        Log($"[Server] connection {s.Id} closed ({reason})");
    }

    /// <summary>
    /// A party member who went offline and never came back is removed once the
    /// grace window lapses — the party SHRINKS (networking.md, sims.md) and the
    /// remaining players are told, exactly as with a voluntary leave.
    /// </summary>
    void ExpirePartyGrace()
    {
        // Each entry is a member whose grace ran out, together with the members left behind.
        foreach (var (s, remaining) in Parties.Expire(Tick))
        {
            var name = s.Character?.Name ?? s.Username ?? "?";
            foreach (var m in remaining)
                System(m, remaining.Count <= 1
                    ? name + " didn't come back; the party was disbanded."
                    : name + " didn't come back and left the party.");
        }
    }

    // --- incoming packets ---

    void OnReceived(int transport, int conn, ReadOnlySpan<byte> data)
    {
        // Unknown connections and empty packets are ignored; the packet type is in the first byte
        // or bytes, so an empty one has none.
        if (!_sessions.TryGetValue((transport, conn), out var s) || data.Length == 0) return;
        var type = Protocol.Peek(data);
        // The budget is checked before parsing, so oversized or flooding packets never reach JSON
        // deserialisation.
        if (!WithinBudget(s, type, data.Length)) return;

        try
        {
            switch (type)
            {
                case PacketType.Input: HandleInputs(s, data); break;
                case PacketType.Ping: HandlePing(s, data); break;
                case PacketType.Login: HandleLogin(s, Protocol.ReadJson<CtsLoginPacket>(data)); break;
                case PacketType.CreateCharacter: HandleCreate(s, Protocol.ReadJson<CtsCreateCharacterPacket>(data)); break;
                case PacketType.SelectCharacter: HandleSelect(s, Protocol.ReadJson<CtsSelectCharacterPacket>(data)); break;
                case PacketType.Chat: HandleChat(s, Protocol.ReadJson<CtsChatMessagePacket>(data)); break;
                case PacketType.EquipItem: HandleEquipItem(s, Protocol.ReadJson<CtsEquipItemPacket>(data)); break;
                case PacketType.UnequipItem: HandleUnequipItem(s, Protocol.ReadJson<CtsUnequipItemPacket>(data)); break;
                case PacketType.UseItem: HandleUseItem(s, Protocol.ReadJson<CtsUseItemPacket>(data)); break;
                case PacketType.DropItem: HandleDropItem(s, Protocol.ReadJson<CtsDropItemPacket>(data)); break;
                case PacketType.PickupLoot: HandlePickupLoot(s, Protocol.ReadJson<CtsPickupLootPacket>(data)); break;
                case PacketType.InteractNpc: HandleInteractNpc(s, Protocol.ReadJson<CtsInteractNpcPacket>(data)); break;
                case PacketType.ShopBuy: HandleShopBuy(s, Protocol.ReadJson<CtsShopBuyPacket>(data)); break;
                case PacketType.ShopSell: HandleShopSell(s, Protocol.ReadJson<CtsShopSellPacket>(data)); break;
                case PacketType.GuildRosterRequest: HandleGuildRosterRequest(s, Protocol.ReadJson<CtsGuildRosterRequestPacket>(data)); break;
                case PacketType.TopRequest: HandleTopRequest(s, Protocol.ReadJson<CtsTopRequestPacket>(data)); break;
                case PacketType.QuestAccept: HandleQuestAccept(s, Protocol.ReadJson<CtsQuestAcceptPacket>(data)); break;
                case PacketType.QuestTurnIn: HandleQuestTurnIn(s, Protocol.ReadJson<CtsQuestTurnInPacket>(data)); break;
                case PacketType.OpenShop: HandleOpenShop(s, Protocol.ReadJson<CtsOpenShopPacket>(data)); break;
                case PacketType.Trade: HandleTrade(s, Protocol.ReadJson<CtsTradePacket>(data)); break;
                default: break; // server-bound type we don't accept; ignore
            }
        }
        catch (Exception ex)
        {
            Log($"[Server] bad packet from {s.Id}: {ex.Message}");
            // Any exception while handling a packet closes the connection directly; no kick
            // message is sent.
            _transports[transport].Disconnect(conn);
        }
    }

    void HandleInputs(ClientSession s, ReadOnlySpan<byte> data)
    {
        // Inputs from a session not yet in the world are dropped.
        if (s.Entity == null) return;
        Protocol.ReadInputs(data, _inputScratch);
        if (_inputScratch.Count == 0) return;
        var newest = 0u;
        for (var i = 0; i < _inputScratch.Count; i++)
        {
            var c = _inputScratch[i];
            Sanitize(ref c);
            s.OfferInput(c, Tick);
            // The highest input tick is kept so the echo reports the newest input the server
            // accepted.
            if (c.Tick > newest) newest = c.Tick;
        }
        s.NoteBundle(newest); // for the client's echo (networking.md: only inputs the server has seen)
    }

    /// <summary>`Ping` for the client's latency/jitter HUD.</summary>
    void HandlePing(ClientSession s, ReadOnlySpan<byte> data)
    {
        var w = Protocol.WritePong(_writer, Protocol.ReadPing(data), Tick);
        // Pongs go unreliable; a lost one only skips a latency sample.
        SendTo(s, w.Buffer.AsSpan(0, w.Length), Channel.Unreliable);
    }

    /// <summary>
    /// Username + password login. The password is checked off-thread; until then the
    /// session waits in AuthInFlight. First-time usernames auto-create the account.
    /// </summary>
    void HandleLogin(ClientSession s, CtsLoginPacket? pkt)
    {
        if (pkt == null || s.State != SessionState.Connected) return;
        // The protocol version is checked before anything else, so an old client gets a clear
        // message and never reaches the credential checks.
        if (pkt.ProtocolVersion != 9)
        {
            SendJson(s, PacketType.StcLoginResult, new StcLoginResultPacket
            {
                Success = false,
                Message = pkt.ProtocolVersion < 9
                    ? $"Your game is out of date (v{pkt.ProtocolVersion}, server v9). Get the latest build."
                    : $"This server is older than your game (server v9, you v{pkt.ProtocolVersion}). Ask the host to update.",
            });
            return;
        }
        // Placed after the version check so a wrong version is always reported, even while a login
        // is pending.
        if (s.AuthInFlight) return; // one attempt at a time (concurrency.md)

        // Website login (website/API.md): redeem the single-use ticket the browser got,
        // and log in as that account. The "password" a ticket client sends is irrelevant.
        if (pkt.Ticket.Length > 0)
        {
            if (_store.Tickets == null)
                SendJson(s, PacketType.StcLoginResult, new StcLoginResultPacket { Success = false, Message = "This server doesn't use website sign-in." });
            else
                StartTicketCheck(s, pkt.Ticket);
            return;
        }

        // With web login required, only the ticket path above can sign anyone in.
        if (_config.RequireWebLogin)
        {
            SendJson(s, PacketType.StcLoginResult, new StcLoginResultPacket { Success = false, Message = "Sign in with your website account (Play online)." });
            return;
        }

        if (string.IsNullOrWhiteSpace(pkt.Username) || string.IsNullOrWhiteSpace(pkt.PasswordHash))
        {
            SendJson(s, PacketType.StcLoginResult, new StcLoginResultPacket { Success = false, Message = "Missing credentials." });
            return;
        }

        // A banned account is refused before any hashing, and the refusal does not count toward
        // FailedLogins.
        if (Bans.Active(pkt.Username) is { } ban)
        {
            var until = ban.Until is { } u ? $" until {u.ToLocalTime():g}" : "";
            SendJson(s, PacketType.StcLoginResult, new StcLoginResultPacket { Success = false, Message = $"This account is banned{until}: {ban.Reason}" });
            return;
        }
        var account = _db.GetAccount(pkt.Username);
        // An unknown username registers a new account with the given password instead of failing.
        if (account == null) { StartRegistration(s, pkt.Username, pkt.PasswordHash); return; }
        StartPasswordCheck(s, account, pkt.PasswordHash);
    }

    void FinishLogin(ClientSession s, AccountModel account)
    {
        // One session per account (networking.md "reconnect handling"): the old one
        // is ended before the new one is admitted.
        foreach (var other in new List<ClientSession>(_sessions.Values))
        {
            if (ReferenceEquals(other, s) || other.AccountId != account.AccountId) continue;
            // The older session is saved and removed before the new one is given the account, so
            // one character is never live twice.
            EndSession(other, "logged in elsewhere");
            // EndSession sends nothing, so the old client is simply disconnected.
            _transports[other.TransportIndex].Disconnect(other.Connection);
        }

        s.AccountId = account.AccountId;
        s.Username = account.Username;
        s.AccountIsAdmin = account.IsAdmin;
        s.State = SessionState.Lobby;
        // A successful sign-in resets the failure count for this connection.
        s.FailedLogins = 0;
        _db.NoteLogin(account.AccountId);
        // SessionToken is always sent empty.
        SendJson(s, PacketType.StcLoginResult, new StcLoginResultPacket { Success = true, SessionToken = "", Message = "" });
        SendJson(s, PacketType.StcCharacterList, new StcCharacterListPacket { Characters = _db.GetCharacterList(account.AccountId) });
    }

    void HandleCreate(ClientSession s, CtsCreateCharacterPacket? pkt)
    {
        if (pkt == null || s.AccountId == null || s.State != SessionState.Lobby) return;
        var name = pkt.Name.Trim();
        // Length is checked after trimming, so "  a  " counts as one character and is refused.
        if (name.Length is < 2 or > 20) { System(s, "Name must be 2-20 characters."); return; }
        // VocationId.None falls back to Mage.
        var voc = pkt.Vocation == VocationId.None ? VocationId.Mage : pkt.Vocation;
        if (!_db.CreateCharacter(s.AccountId, name, voc, out var ch, pkt.Appearance)) { System(s, "Name taken or character limit reached."); return; }
        Audit.Write("character.create", s.AccountId, ch.CharacterId, new { character = ch.Name, vocation = voc.ToString() });
        SendJson(s, PacketType.StcCharacterList, new StcCharacterListPacket { Characters = _db.GetCharacterList(s.AccountId) });
    }

    void SendEnterWorld(ClientSession s, Zone zone, Entity e, CharacterFullStateDto ch)
    {
        SendJson(s, PacketType.StcEnterWorld, new StcEnterWorldPacket
        {
            ZoneId = zone.Name,
            MapName = zone.Map.Name,
            EntityId = e.Id,
            ServerTick = Tick,
            SpawnX = e.Position.X,
            SpawnY = e.Position.Y,
            SpawnZ = e.Position.Z,
            CharacterState = ch,
        });
    }

    /// <summary>
    /// Move a session's character between zones: cancel any trade, capture the character,
    /// remove it from the old zone, add it to the new one keeping its health and mana,
    /// and announce. Portals are the only caller.
    /// </summary>
    public void Transfer(ClientSession s, Zone to, Vector3 at)
    {
        if (s.Entity is not { } e || s.Character is not { } ch) return;
        CancelTrade(s, e.Name + " left the area.");
        var from = ZoneOf(s);

        // Captured before the entity is removed so the character copy has the position and stats
        // from the old zone.
        Zone.CaptureCharacter(e, ch);                 // the character's fields, before the move
        // Hp and mana are taken from the old entity; AddPlayer builds a new one whose values would
        // otherwise differ.
        var hp = e.Hp; var mana = e.Mana; var dead = e.Dead;
        from.RemovePlayer(s);
        var moved = to.AddPlayer(s, ch, at, false);
        // Values are capped at the new entity's maximums; a dead character keeps whatever
        // AddPlayer gave it.
        if (!dead) { moved.Hp = Math.Min(moved.MaxHp, hp); moved.Mana = Math.Min(moved.MaxMana, mana); }

        // Re-install party and guild sync for the new zone.
        PartyManager.Sync(s);
        GuildManager.Sync(s);
        // Full client context after a portal, like a fresh login.
        SendEnterWorld(s, to, moved, ch);
        Log($"[Server] {ch.Name} moved {from.Name} -> {to.Name}");
    }

    void HandleSelect(ClientSession s, CtsSelectCharacterPacket? pkt)
    {
        if (pkt == null || s.AccountId == null || s.State != SessionState.Lobby) return;
        // The saver loads the character, so a save still queued for this character is picked up
        // rather than an older copy.
        var ch = _saver.Load(s.AccountId, pkt.CharacterId);
        if (ch == null) { System(s, "Character not found."); return; }

        s.CharacterId = ch.CharacterId;
        s.Character = ch;
        // State changes before placement; FindInWorld and Broadcast only look at sessions in the
        // InWorld state.
        s.State = SessionState.InWorld;

        // Reconnect path (networking.md): a character that logged out while in a
        // party is still a member. Membership is reclaimed before placement, which
        // matches party instances by PartyId.
        var rejoined = Parties.Reclaim(s) != null;

        // Resume where they logged out: their own instance if they were in a dungeon,
        // the world otherwise. A dungeon coordinate is kept for its own instance only
        // and never restores a position invalidated by a map change.
        var (zone, spot) = LoginPlacement(s, ch);
        // With a saved spot, the last argument tells AddPlayer to use it; with none, the zone's
        // spawn is used.
        var entity = zone.AddPlayer(s, ch, spot, spot.HasValue);
        // Outside the main zone, recall goes to that zone's spawn point.
        if (!ReferenceEquals(zone, Zone)) entity.HomePosition = zone.Map.Spawn; // recall's "a safe place" in a dungeon is its entrance
        // Arriving somewhere mustn't immediately bounce you back through a portal at your feet.
        if (spot.HasValue) s.PortalReadyTick = Tick + PortalCooldownTicks;
        PartyManager.Sync(s);
        GuildManager.Sync(s);
        SendEnterWorld(s, zone, entity, ch);

        Log($"[Server] {ch.Name} entered {zone.Name} as entity {entity.Id}{(rejoined ? " (rejoined party)" : "")}");
        if (rejoined)
            foreach (var m in Parties.MembersOf(s) ?? Array.Empty<ClientSession>())
                System(m, ReferenceEquals(m, s) ? "You're back with your party." : ch.Name + " is back.");
        Broadcast(PacketType.StcChatMessage, new StcChatMessagePacket
        {
            Channel = ChatChannel.World,
            SenderName = "",
            Text = ch.Name + " entered the world.",
        });
    }

    void HandleChat(ClientSession s, CtsChatMessagePacket? pkt)
    {
        if (pkt == null || s.Entity == null) return;
        var text = pkt.Text.Trim();
        // Text is checked after trimming; empty lines and lines over 200 characters are dropped
        // silently.
        if (text.Length == 0 || text.Length > 200) return;

        // /pvp and /top are handled before the rate limit and the mute check, so muted players can
        // still use them.
        if (text.StartsWith("/pvp", StringComparison.OrdinalIgnoreCase)) { HandlePvpCommand(s, text); return; }
        if (text.Equals("/top", StringComparison.OrdinalIgnoreCase)) { HandleTopCommand(s); return; }
        // Slash commands are exempt from the rate limit (party invites must not be
        // throttled), except the chat ones: /w, /p and /g.
        if (text.StartsWith('/'))
        {
            // Only the first word decides the routing; matching ignores case.
            var head = text.Split(' ', 2)[0].ToLowerInvariant();
            if (head == "/help")
            {
                foreach (var h in HelpLines(s)) System(s, h);
                return;
            }
            // Non-admins get a refusal instead of "unknown command", so admin verbs are answered
            // either way.
            if (AdminVerbs.Contains(head))
            {
                if (!IsAdmin(s)) { System(s, "That's an admin command."); return; }
                foreach (var line in AdminCommand(text, s) ?? new List<string>())
                    System(s, line);
                return;
            }
            if (head is "/w" or "/p" or "/g")
            {
                // Only /w, /p and /g pass through the mute check and rate limit; every other slash
                // command skips both.
                if (!ChatAllowed(s)) return;
            }
        }
        else if (!ChatAllowed(s)) return;
        if (text.StartsWith("/quest", StringComparison.OrdinalIgnoreCase)) { HandleQuestCommand(s, text); return; }
        if (text.StartsWith("/stat", StringComparison.OrdinalIgnoreCase)) { HandleStatCommand(s, text); return; }
        if (text.StartsWith("/craft", StringComparison.OrdinalIgnoreCase)) { HandleCraftCommand(s, text); return; }
        if (text.StartsWith("/guild", StringComparison.OrdinalIgnoreCase)) { HandleGuildCommand(s, text); return; }
        if (text.Equals("/trade", StringComparison.OrdinalIgnoreCase) || text.StartsWith("/trade ", StringComparison.OrdinalIgnoreCase))
        { HandleTradeCommand(s, text.Length > 6 ? text[7..].Trim() : ""); return; }
        if (text.StartsWith("/g ", StringComparison.OrdinalIgnoreCase)) { HandleGuildChat(s, text[3..].Trim()); return; }
        if (text.StartsWith("/w ", StringComparison.OrdinalIgnoreCase)) { HandleWhisper(s, text[3..].Trim()); return; }

        // Party commands come last so the checks above take /guild, /g and similar first.
        if (text.StartsWith('/') && HandlePartyCommand(s, text)) return;

        // Unknown commands must not be broadcast as chat.
        if (text.StartsWith('/'))
        {
            System(s, "Unknown command " + text.Split(' ', 2)[0] + ". /help lists them.");
            return;
        }

        Broadcast(PacketType.StcChatMessage, new StcChatMessagePacket
        {
            Channel = ChatChannel.Global,
            SenderName = s.Entity.Name,
            Text = text,
        });
    }

    // --- quests ---

    void HandleQuestCommand(ClientSession s, string text)
    {
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sub = parts.Length > 1 ? parts[1].ToLowerInvariant() : "list";
        var arg = parts.Length > 2 ? parts[2] : "";
        // Safe to assume an entity here: HandleChat returns early when Entity is null.
        var e = s.Entity!;
        switch (sub)
        {
            case "list":
                var anyActive = false;
                foreach (var aq in e.ActiveQuests)
                {
                    var def = Quests.Get(aq.QuestId);
                    if (def == null) continue;
                    anyActive = true;
                    var parts2 = new List<string>();
                    for (var i = 0; i < def.Objectives.Length; i++)
                        parts2.Add($"{def.Objectives[i].Describe()} ({aq.Progress[i]}/{def.Objectives[i].Count})");
                    var ready = SimWorld.IsQuestComplete(def, aq) ? " [ready to turn in]" : "";
                    System(s, $"[Active] {def.Name}: {string.Join(", ", parts2)}{ready}");
                }
                // Offer quests the player hasn't taken (and whose prereqs are met).
                foreach (var def in Quests.All)
                {
                    if (e.CompletedQuestIds.Contains(def.Id)) continue;
                    if (e.ActiveQuests.Exists(q => q.QuestId == def.Id)) continue;
                    if (def.RequiredLevel > e.Level) continue;
                    if (def.RequiresQuestId.Length > 0 && !e.CompletedQuestIds.Contains(def.RequiresQuestId)) continue;
                    // The flag is set for available quests too, so the "nothing" line only shows
                    // when there is neither an active nor an available quest.
                    anyActive = true;
                    System(s, $"[Available] {def.Id} — {def.Name}: {def.Description} (/quest accept {def.Id})");
                }
                if (!anyActive) System(s, "No quests available or active.");
                break;

            case "accept":
                if (arg.Length == 0) { System(s, "Usage: /quest accept <quest_id>"); break; }
                var defA = Quests.Get(arg);
                var errA = ZoneOf(s).World.AcceptQuest(e, arg);
                // defA is only read on success, when AcceptQuest has found the quest.
                if (errA == QuestError.None) { System(s, "Quest accepted: " + defA!.Name); SendInventory(s); }
                else System(s, QuestErrorMessage(errA));
                break;

            case "turnin":
                if (arg.Length == 0) { System(s, "Usage: /quest turnin <quest_id>"); break; }
                var defT = Quests.Get(arg);
                var errT = ZoneOf(s).World.TurnInQuest(e, arg);
                if (errT == QuestError.None) { System(s, "Quest complete: " + defT!.Name + "!"); SendInventory(s); }
                else System(s, QuestErrorMessage(errT));
                break;

            case "abandon":
                if (arg.Length == 0) { System(s, "Usage: /quest abandon <quest_id>"); break; }
                var errX = ZoneOf(s).World.AbandonQuest(e, arg);
                if (errX == QuestError.None) { System(s, "Quest abandoned."); SendInventory(s); }
                else System(s, "You don't have that quest active.");
                break;

            default:
                System(s, "Usage: /quest list | accept <id> | turnin <id> | abandon <id>");
                break;
        }
    }

    static string QuestErrorMessage(QuestError err) => err switch
    {
        QuestError.Unknown => "No such quest.",
        QuestError.AlreadyActive => "You already have that quest.",
        QuestError.AlreadyCompleted => "You've already completed that quest.",
        QuestError.Prereq => "You haven't met the prerequisites for that quest.",
        QuestError.Level => "You're not a high enough level for that quest.",
        QuestError.NotActive => "You don't have that quest active.",
        QuestError.Incomplete => "You haven't finished that quest's objectives yet.",
        _ => "Can't do that.",
    };

    // --- crafting ---

    void HandleCraftCommand(ClientSession s, string text)
    {
        // /craft              -> list recipes
        // /craft <id> [n]     -> craft n of recipe <id>
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sub = parts.Length > 1 ? parts[1] : "list";
        var e = s.Entity!;
        if (sub.Equals("list", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var r in Recipes.All)
            {
                var ing = new List<string>();
                foreach (var i in r.Ingredients) ing.Add($"{i.Count}x {Items.Get(i.ItemId)?.DisplayName ?? "?"}");
                var lvl = r.RequiredLevel > 1 ? $" (level {r.RequiredLevel}+)" : "";
                System(s, $"{r.Id}{lvl}: {string.Join(" + ", ing)} -> {r.ResultCount}x {Items.Get(r.ResultItemId)?.DisplayName}. (/craft {r.Id})");
            }
            return;
        }
        // The count is at least 1; a missing or unparsable number means one craft.
        var count = parts.Length > 2 && int.TryParse(parts[2], out var n) ? Math.Max(1, n) : 1;
        var recipe = Recipes.Get(sub);
        var err = ZoneOf(s).World.Craft(e, sub, count);
        if (err == CraftError.None)
        {
            // Reports the total made: 3 crafts of a recipe that makes 2 reads "Crafted 6x".
            System(s, $"Crafted {count * (recipe?.ResultCount ?? 1)}x {Items.Get(recipe!.ResultItemId)?.DisplayName}.");
            SendInventory(s);
        }
        else
        {
            System(s, err switch
            {
                CraftError.Unknown => "Unknown recipe. /craft list to see what's available.",
                CraftError.Level => "You're not a high enough level for that recipe.",
                CraftError.Missing => "You don't have the ingredients for that.",
                CraftError.BagFull => "Inventory is full.",
                _ => "Can't do that.",
            });
        }
    }

    // --- PvP / bounties / leaderboard --------------------------------------

    void HandlePvpCommand(ClientSession s, string text)
    {
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var e = s.Entity!;
        if (parts.Length > 1 && parts[1].Equals("stats", StringComparison.OrdinalIgnoreCase))
        {
            System(s, $"PvP: {e.PvpKills} kills, {e.PvpDeaths} deaths, {e.Bounty} gold bounty on your head.");
            return;
        }
        // A bare /pvp, or any other argument than "stats", toggles the flag.
        e.PvpFlag = !e.PvpFlag;
        System(s, e.PvpFlag
            ? "PvP flag ON — flagged players can attack you outside safe zones."
            : "PvP flag OFF.");
    }

    /// <summary>
    /// Database leaderboard merged with in-memory live sessions (so the leaderboard
    /// reflects kills not yet persisted); the top five.
    /// </summary>
    List<TopEntryDto> BuildTopEntries()
    {
        var merged = new Dictionary<string, TopEntryDto>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Takes up to 20 stored rows and keeps only those with a kill or some bounty.
            foreach (var r in _db.Leaderboard(LeaderboardKind.PvpKills, 20))
                if (r.PvpKills > 0 || r.Bounty > 0)
                    merged[r.Name] = new TopEntryDto { Name = r.Name, Kills = r.PvpKills, Deaths = r.PvpDeaths, Bounty = r.Bounty };
        }
        catch (Exception e) { Log("[DB] leaderboard: " + e.Message); }
        foreach (var s in _sessions.Values)
        {
            var en = s.Entity;
            if (en == null || s.State != SessionState.InWorld) continue;
            // Live values overwrite stored ones by name, so unsaved kills show up at once.
            merged[en.Name] = new TopEntryDto { Name = en.Name, Kills = en.PvpKills, Deaths = en.PvpDeaths, Bounty = en.Bounty };
        }
        var entries = new List<TopEntryDto>(merged.Values);
        // Sorted by kills, highest first; ties go to the larger bounty.
        entries.Sort((a, b) => b.Kills != a.Kills ? b.Kills.CompareTo(a.Kills) : b.Bounty.CompareTo(a.Bounty));
        return entries.Count <= 5 ? entries : entries.GetRange(0, 5);
    }

    void HandleTopCommand(ClientSession s)
    {
        var top = BuildTopEntries();
        if (top.Count == 0) { System(s, "No one has a PvP kill yet."); return; }
        System(s, "Top PvP:");
        for (var i = 0; i < top.Count; i++)
            System(s, $"  {i + 1}. {top[i].Name} — {top[i].Kills}K/{top[i].Deaths}D, {top[i].Bounty} bounty");
    }

    void HandleTopRequest(ClientSession s, CtsTopRequestPacket a)
        => SendJson(s, PacketType.StcTopResult, new StcTopResultPacket { Entries = BuildTopEntries() });

    void HandleGuildRosterRequest(ClientSession s, CtsGuildRosterRequestPacket a)
    {
        var guild = Guilds.GuildOf(s);
        if (guild == null) { SendJson(s, PacketType.StcGuildRoster, new StcGuildRosterPacket()); return; }
        var members = new List<GuildMemberDto>();
        foreach (var m in guild.Members)
            members.Add(new GuildMemberDto { Name = m.Name, IsLeader = m.CharacterId == guild.LeaderCharacterId, Online = FindInWorld(m.Name) != null });
        SendJson(s, PacketType.StcGuildRoster, new StcGuildRosterPacket { GuildName = guild.Name, MaxMembers = PacketBudget, Members = members });
    }

    // --- character passives ---

    void HandleStatCommand(ClientSession s, string text)
    {
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sub = parts.Length > 1 ? parts[1].ToLowerInvariant() : "list";
        var e = s.Entity!;
        if (sub == "list" || sub == "points")
        {
            System(s, $"Passive points: {e.PassivePoints} unspent. " +
                      $"Vitality {e.PassiveAllocation[(int)PassiveStat.Vitality]} (+HP), " +
                      $"Wisdom {e.PassiveAllocation[(int)PassiveStat.Wisdom]} (+Mana), " +
                      $"Might {e.PassiveAllocation[(int)PassiveStat.Might]} (+Attack), " +
                      $"Fortitude {e.PassiveAllocation[(int)PassiveStat.Fortitude]} (+Armor).");
            System(s, "Usage: /stat <vitality|wisdom|might|fortitude> [points]");
            return;
        }
        var stat = sub switch
        {
            "vitality" => PassiveStat.Vitality, "wisdom" => PassiveStat.Wisdom,
            "might" => PassiveStat.Might, "fortitude" => PassiveStat.Fortitude,
            _ => (PassiveStat?)null,
        };
        if (stat == null) { System(s, "Usage: /stat <vitality|wisdom|might|fortitude> [points]"); return; }
        // The number of points is at least 1.
        var n = parts.Length > 2 && int.TryParse(parts[2], out var p) ? Math.Max(1, p) : 1;
        var err = ZoneOf(s).World.AllocatePassive(e, stat.Value, n);
        if (err == PassiveError.None)
        {
            System(s, $"{n} point(s) into {sub}. {e.PassivePoints} remaining.");
            SendInventory(s);
        }
        else if (err == PassiveError.NoPoints) System(s, "Not enough unspent points.");
        else System(s, "Can't do that.");
    }

    // --- equipment & consumables ---

    void HandleEquipItem(ClientSession s, CtsEquipItemPacket? pkt)
    {
        if (pkt == null || s.Entity == null) return;
        var def = Items.Get(pkt.ItemKey);
        if (def == null) { System(s, "Unknown item."); return; }
        var err = ZoneOf(s).World.EquipItem(s.Entity, def.Id);
        if (err == ItemError.None) SendInventory(s);
        else System(s, ItemErrorMessage(err, def.DisplayName));
    }

    void HandleUnequipItem(ClientSession s, CtsUnequipItemPacket? pkt)
    {
        if (pkt == null || s.Entity == null) return;
        var err = ZoneOf(s).World.UnequipItem(s.Entity, pkt.Slot);
        if (err == ItemError.None) SendInventory(s);
        else if (err != ItemError.NoEquipSlot) System(s, ItemErrorMessage(err, pkt.Slot.ToString()));
    }

    void HandleUseItem(ClientSession s, CtsUseItemPacket? pkt)
    {
        if (pkt == null || s.Entity == null) return;
        var def = Items.Get(pkt.ItemKey);
        if (def == null) { System(s, "Unknown item."); return; }
        var e = s.Entity;
        // Deferred into the sim, like movement.
        ZoneOf(s).World.Defer(() =>
        {
            // ZoneOf is read again when the step runs, so a session that changed zone in between
            // uses its new world.
            var err = ZoneOf(s).World.UseConsumable(e, def.Id);
            if (err == ItemError.OnCooldown) System(s, "Potions are on cooldown.");
            else if (err != ItemError.None) System(s, ItemErrorMessage(err, def.DisplayName));
        });
    }

    void HandleDropItem(ClientSession s, CtsDropItemPacket? pkt)
    {
        if (pkt == null || s.Entity == null) return;
        var def = Items.Get(pkt.ItemKey);
        if (def == null) { System(s, "Unknown item."); return; }
        var e = s.Entity;
        // A count of zero or less becomes one.
        var count = Math.Max(1, pkt.Count);
        ZoneOf(s).World.Defer(() =>
        {
            var err = ZoneOf(s).World.DropOnGround(e, def.Id, count);
            if (err == ItemError.None) SendInventory(s);
            else System(s, ItemErrorMessage(err, def.DisplayName));
        });
    }

    static string ItemErrorMessage(ItemError err, string item) => err switch
    {
        ItemError.LevelTooLow => "Level too low to equip " + item + ".",
        ItemError.BagFull => "Inventory is full.",
        ItemError.Missing => "You don't have " + item + ".",
        ItemError.NotConsumable => "Can't do that with " + item + ".",
        _ => "Can't do that with " + item + ".",
    };

    void HandlePickupLoot(ClientSession s, CtsPickupLootPacket? pkt)
    {
        if (pkt == null || s.Entity == null) return;
        var e = s.Entity;
        ZoneOf(s).World.Defer(() =>
        {
            var err = ZoneOf(s).World.PickupLoot(e, pkt.DropId);
            if (err == ItemError.None) SendInventory(s);
            else if (err == ItemError.NotYourLoot) System(s, "That loot isn't yours yet.");
            else if (err == ItemError.BagFull) System(s, "Inventory is full.");
        });
    }

    // --- NPCs, quest givers, shops ---

    void HandleInteractNpc(ClientSession s, CtsInteractNpcPacket? pkt)
    {
        if (pkt == null || s.Entity == null) return;
        // Range and type are checked through NpcInReach; the out values are only set when it
        // returns null.
        if (NpcInReach(s, pkt.NpcId, out var npc, out var arch) is { } refusal) { System(s, refusal); return; }

        // Talking may complete an objective; if it did, the same packet updates the log.
        var completed = ZoneOf(s).World.NoteQuestTalk(s.Entity, arch!.Key);
        if (completed) { SendInventory(s); System(s, "Quest updated."); }

        var dialog = BuildNpcDialog(s.Entity, npc!, arch);
        // Idle means the NPC has no quest business with this player at all.
        var idle = !completed && dialog.Ready.Count == 0 && dialog.Available.Count == 0 && dialog.InProgress.Count == 0;

        // An NPC with a shop (and nothing else to say) opens its window straight away.
        if (idle && Shops.Get(arch.ShopId) is { } shop)
            SendJson(s, PacketType.StcShopOpen, BuildShopOpenPacket(shop));
        else
            SendJson(s, PacketType.StcNpcDialog, dialog);
    }

    /// <summary>Resolve a looked-at NPC entity id to its archetype, enforcing the interact range.</summary>
    string? NpcInReach(ClientSession s, int npcId, out Entity? npc, out ArchetypeDef? arch)
    {
        npc = null;
        arch = null;
        var e = ZoneOf(s).World.Get((uint)npcId);
        if (e == null || e.Kind != EntityKind.Npc || Archetypes.Get(e.Archetype) is not { } a)
            return "There's nobody there.";
        npc = e;
        arch = a;
        // The dialog range is a fixed 5 units, wider than the 4-unit range buy and sell use.
        if (SimWorld.HorizontalDistance(s.Entity!.Position, e.Position) > 5f)
            return "Too far away.";
        return null;
    }

    static StcNpcDialogPacket BuildNpcDialog(Entity player, Entity npc, ArchetypeDef arch)
    {
        var d = new StcNpcDialogPacket
        {
            NpcId = (int)npc.Id,
            Name = npc.Name,
            ArchetypeKey = arch.Key,
            Greeting = arch.Greeting,
            HasShop = Shops.Get(arch.ShopId) != null,
        };
        foreach (var def in Quests.OfferedBy(arch.Key))
        {
            var active = player.ActiveQuests.Find(q => q.QuestId == def.Id);
            if (active != null)
                (SimWorld.IsQuestComplete(def, active) ? d.Ready : d.InProgress).Add(def.Id);
            else if (!player.CompletedQuestIds.Contains(def.Id) && def.RequiredLevel <= player.Level
                     && (def.RequiresQuestId.Length == 0 || player.CompletedQuestIds.Contains(def.RequiresQuestId)))
                d.Available.Add(def.Id);
        }
        return d;
    }

    void HandleQuestAccept(ClientSession s, CtsQuestAcceptPacket? pkt)
        => QuestAtGiver(s, pkt?.NpcId ?? 0, pkt?.QuestId, true);

    void HandleQuestTurnIn(ClientSession s, CtsQuestTurnInPacket? pkt)
        => QuestAtGiver(s, pkt?.NpcId ?? 0, pkt?.QuestId, false);

    void QuestAtGiver(ClientSession s, int npcId, string? questId, bool accept)
    {
        if (s.Entity == null || questId == null) return;
        if (NpcInReach(s, npcId, out var npc, out var arch) is { } refusal) { System(s, refusal); return; }
        var def = Quests.Get(questId);
        // The quest must belong to this NPC, so a giver cannot be used to take quests it does not
        // offer.
        if (def == null || !string.Equals(def.GiverNpcKey, arch!.Key, StringComparison.OrdinalIgnoreCase))
        {
            System(s, npc!.Name + " has nothing to do with that.");
            return;
        }
        var err = accept
            ? ZoneOf(s).World.AcceptQuest(s.Entity, questId)
            : ZoneOf(s).World.TurnInQuest(s.Entity, questId);
        if (err == QuestError.None)
        {
            System(s, accept ? "Quest accepted: " + def.Name : "Quest complete: " + def.Name + "!");
            SendInventory(s);
        }
        else System(s, QuestErrorMessage(err));
        // The dialog is sent again after every attempt so the client's quest lists match the new
        // state.
        SendJson(s, PacketType.StcNpcDialog, BuildNpcDialog(s.Entity, npc!, arch));
    }

    void HandleOpenShop(ClientSession s, CtsOpenShopPacket? pkt)
    {
        if (pkt == null || s.Entity == null) return;
        var refusal = NpcInReach(s, pkt.NpcId, out _, out var arch);
        if (refusal != null) { System(s, refusal); return; }
        if (Shops.Get(arch!.ShopId) is { } shop)
            SendJson(s, PacketType.StcShopOpen, BuildShopOpenPacket(shop));
    }

    static StcShopOpenPacket BuildShopOpenPacket(ShopDef shop)
    {
        var open = new StcShopOpenPacket { ShopId = shop.Id, ShopName = shop.Name };
        foreach (var itemId in shop.ItemIds)
        {
            var def = Items.Get(itemId);
            // Shop entries whose item id is unknown are skipped.
            if (def == null) continue;
            open.Items.Add(new ShopItemDto
            {
                ItemKey = def.Key,
                Name = def.DisplayName,
                Type = (int)def.Kind,
                BuyPrice = Shops.BuyPrice(shop, def),
                EquipData = def.Kind == ItemKind.Equipment ? new EquipmentDataDto
                {
                    Slot = def.Slot, Rarity = def.Rarity, Element = def.Element, RequiredLevel = def.RequiredLevel,
                    AttackDamage = def.AttackDamage, Armor = def.Armor, MaxHealthBonus = def.MaxHealthBonus, MaxManaBonus = def.MaxManaBonus,
                    MoveSpeedBonus = def.MoveSpeedBonus, HealthRegen = def.HealthRegen, ManaRegen = def.ManaRegen, CritChance = def.CritChance,
                } : null,
            });
        }
        return open;
    }

    /// <summary>The shop is anchored to a live vendor NPC nearby.</summary>
    Entity? FindNearbyShopNpc(ClientSession s, string shopId)
    {
        var me = s.Entity!;
        // Buy and sell are refused unless some NPC selling from this shop is within
        // NpcInteractRange of the player; the id the client named for the NPC is not used.
        foreach (var e in ZoneOf(s).World.Entities)
        {
            if (e.Kind != EntityKind.Npc) continue;
            var arch = Archetypes.Get(e.Archetype);
            if (arch == null || !string.Equals(arch.ShopId, shopId, StringComparison.OrdinalIgnoreCase)) continue;
            if (SimWorld.HorizontalDistance(me.Position, e.Position) <= NpcInteractRange) return e;
        }
        return null;
    }

    void HandleShopBuy(ClientSession s, CtsShopBuyPacket? pkt)
    {
        if (pkt == null || s.Entity == null) return;
        var def = Items.Get(pkt.ItemKey);
        if (def == null) { System(s, "Unknown item."); return; }
        if (FindNearbyShopNpc(s, pkt.ShopId) == null) { System(s, "No vendor nearby."); return; }
        var err = ZoneOf(s).World.BuyItem(s.Entity, pkt.ShopId, def.Id, pkt.Count);
        if (err == ItemError.None) SendInventory(s);
        else System(s, ShopErrorMessage(err, def.DisplayName));
    }

    void HandleShopSell(ClientSession s, CtsShopSellPacket? pkt)
    {
        if (pkt == null || s.Entity == null) return;
        var def = Items.Get(pkt.ItemKey);
        if (def == null) { System(s, "Unknown item."); return; }
        if (FindNearbyShopNpc(s, pkt.ShopId) == null) { System(s, "No vendor nearby."); return; }
        var err = ZoneOf(s).World.SellItem(s.Entity, pkt.ShopId, def.Id, pkt.Count);
        if (err == ItemError.None) SendInventory(s);
        else System(s, ShopErrorMessage(err, def.DisplayName));
    }

    static string ShopErrorMessage(ItemError err, string item) => err switch
    {
        ItemError.BagFull => "Inventory is full.",
        ItemError.Missing => "You don't have " + item + ".",
        ItemError.NotEnoughGold => "Not enough gold.",
        _ => "Can't do that with " + item + ".",
    };

    // --- inventory sync -----------------------------------------------------

    void SendInventory(ClientSession s)
    {
        if (s.Entity == null || s.Character == null) return;
        // The entity is copied into the character first, so the packet has the current inventory.
        Zone.CaptureCharacter(s.Entity, s.Character);
        SendJson(s, PacketType.StcInventoryUpdate, new StcInventoryUpdatePacket { State = s.Character });
    }

    /// <summary>
    /// `/invite`, `/accept`, `/decline`, `/leave`, `/party` and `/p <text>`.
    /// Returns false for anything that isn't a party command.
    /// </summary>
    bool HandlePartyCommand(ClientSession s, string text)
    {
        var sep = text.IndexOf(' ');
        var verb = (sep < 0 ? text : text[..sep]).ToLowerInvariant();
        // Everything after the first space is the argument, trimmed.
        var arg = sep < 0 ? "" : text[(sep + 1)..].Trim();
        // Only reached from HandleChat, which has already checked the entity.
        var me = s.Entity!.Name;

        switch (verb)
        {
            case "/invite":
                if (arg.Length == 0) { System(s, "Usage: /invite <name>"); return true; }
                var target = FindInWorld(arg);
                if (target == null) { System(s, "No player named '" + arg + "' is online."); return true; }
                if (Parties.Invite(s, target) is { } refusal) { System(s, refusal); return true; }
                System(s, "Invited " + target.Entity!.Name + " to your party.");
                System(target, me + " invites you to a party. (/accept or /decline)");
                // The invitee's client surfaces it as a dialog it can answer exactly.
                SendJson(target, PacketType.StcInvite, new StcInvitePacket { Kind = InviteKind.Party, From = me });
                return true;
            case "/accept":
                {
                    var leader = Parties.Accept(s, out var fail);
                    if (leader == null) { System(s, fail ?? "No invite."); return true; }
                    // After a successful accept the session is in a party, so MembersOf is not
                    // null here.
                    foreach (var m in Parties.MembersOf(s)!)
                        System(m, ReferenceEquals(m, s) ? "You joined " + leader.Entity?.Name + "'s party." : me + " joined the party.");
                    return true;
                }
            case "/decline":
                {
                    var inviter = Parties.Decline(s);
                    if (inviter == null) System(s, "You have no pending party invite.");
                    else { System(s, "Invite declined."); System(inviter, me + " declined your party invite."); }
                    return true;
                }
            case "/leave":
                if (s.PartyId == 0) { System(s, "You are not in a party."); return true; }
                {
                    var remaining = Parties.Leave(s);
                    System(s, "You left the party.");
                    // One or fewer left means the party broke up with this leave.
                    foreach (var m in remaining) System(m, remaining.Count <= 1 ? me + " left; the party was disbanded." : me + " left the party.");
                    return true;
                }
            case "/party":
                {
                    var members = Parties.MembersOf(s);
                    if (members == null) { System(s, "You are not in a party. /invite <name> to start one."); return true; }
                    var lines = new List<string>();
                    foreach (var m in members)
                        lines.Add(m.Entity is { } en ? $"{en.Name} (lv {en.Level}, {en.Hp:0}/{en.MaxHp:0})" : $"{m.Character?.Name ?? m.Username ?? "?"} (offline)");
                    System(s, "Party: " + string.Join(", ", lines));
                    return true;
                }
            case "/p":
                if (Parties.MembersOf(s) is null) { System(s, "You are not in a party."); return true; }
                if (arg.Length == 0) return true;
                // Party chat goes to every member, the sender included, so the sender sees an
                // echo.
                foreach (var m in Parties.MembersOf(s)!)
                    SendJson(m, PacketType.StcChatMessage, new StcChatMessagePacket { Channel = ChatChannel.Party, SenderName = me, Text = arg });
                return true;
            default:
                return false;
        }
    }

    /// <summary>/guild create|invite|accept|decline|leave|roster; guild chat is /g.</summary>
    void HandleGuildCommand(ClientSession s, string text)
    {
        // Splits into at most three parts, so a guild name may contain spaces.
        var parts = text.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        var sub = parts.Length > 1 ? parts[1].ToLowerInvariant() : "info";
        var arg = parts.Length > 2 ? parts[2].Trim() : "";
        var me = s.Entity!.Name;
        switch (sub)
        {
            case "create":
                if (arg.Length == 0) { System(s, "Usage: /guild create <name>"); break; }
                if (Guilds.Create(s, arg) is { } refusal) { System(s, refusal); break; }
                System(s, "Guild \"" + arg + "\" founded. You are the leader.");
                SendInventory(s);
                break;
            case "invite":
                if (arg.Length == 0) { System(s, "Usage: /guild invite <name>"); break; }
                var target = FindInWorld(arg);
                if (target == null) { System(s, "No player named '" + arg + "' is online."); break; }
                if (Guilds.Invite(s, target) is { } why) { System(s, why); break; }
                var g = Guilds.GuildOf(s)!;
                System(s, $"Invited {target.Entity!.Name} to {g.Name}.");
                System(target, me + " invites you to join \"" + g.Name + "\". (/guild accept or /guild decline)");
                SendJson(target, PacketType.StcInvite, new StcInvitePacket { Kind = InviteKind.Guild, From = me, GuildName = g.Name });
                break;
            case "accept":
                {
                    var guild = Guilds.Accept(s, out var fail);
                    if (guild == null) { System(s, fail ?? "No invite."); break; }
                    // Every online session in the guild is told, including those in the lobby.
                    foreach (var id in _sessions.Values)
                        if (id.GuildId == guild.GuildId)
                            System(id, ReferenceEquals(id, s) ? "You joined \"" + guild.Name + "\"." : me + " joined \"" + guild.Name + "\".");
                    SendInventory(s);
                    break;
                }
            case "decline":
                System(s, Guilds.Decline(s) ? "Guild invite declined." : "You have no pending guild invite.");
                break;
            case "leave":
                {
                    if (s.GuildId.Length == 0) { System(s, "You are not in a guild."); break; }
                    var name = Guilds.GuildOf(s)?.Name ?? "your guild";
                    // Leave returns the sessions to notify; the wording below treats any other
                    // session in the list as being told the guild was disbanded.
                    var remaining = Guilds.Leave(s, _sessions.Values);
                    foreach (var id in remaining)
                        System(id, ReferenceEquals(id, s) ? "You left " + name + "." : $"\"{name}\" was disbanded — {me} was the leader.");
                    SendInventory(s);
                    break;
                }
            case "roster":
                {
                    var guild = Guilds.GuildOf(s);
                    if (guild == null) { System(s, "You are not in a guild."); break; }
                    var names = new List<string>();
                    foreach (var m in guild.Members)
                    {
                        var online = FindInWorld(m.Name) != null;
                        var tag = m.CharacterId == guild.LeaderCharacterId ? " (leader)" : "";
                        names.Add(m.Name + tag + (online ? "" : " [offline]"));
                    }
                    System(s, $"{guild.Name} ({guild.Members.Count}/{PacketBudget}): " + string.Join(", ", names));
                    break;
                }
            case "info":
                var g2 = Guilds.GuildOf(s);
                System(s, g2 != null ? $"Guild: {g2.Name} ({g2.Members.Count} members)" : "You are not in a guild.");
                System(s, "Usage: /guild create|invite|accept|leave|roster — guild chat is /g <message>");
                break;
            default:
                System(s, "Usage: /guild create|invite|accept|leave|roster — guild chat is /g <message>");
                break;
        }
    }

    /// <summary>/g text — online guild members only, like /p for parties.</summary>
    void HandleGuildChat(ClientSession s, string text)
    {
        if (s.GuildId.Length == 0) { System(s, "You are not in a guild."); return; }
        if (text.Length == 0) return;
        // Sent to every session with this guild id, the sender included.
        foreach (var m in _sessions.Values)
            if (m.GuildId == s.GuildId)
                SendJson(m, PacketType.StcChatMessage, new StcChatMessagePacket { Channel = ChatChannel.Guild, SenderName = s.Entity!.Name, Text = text });
    }

    /// <summary>
    /// Private message to an online player; the sender gets an echo labelled "to X".
    /// </summary>
    void HandleWhisper(ClientSession s, string arg)
    {
        var sep = arg.IndexOf(' ');
        if (sep < 0) { System(s, "Usage: /w <name> <message>"); return; }
        // The name ends at the first space, so player names with spaces cannot be whispered.
        var target_name = arg[..sep];
        var body = arg[(sep + 1)..].Trim();
        if (body.Length == 0) return;
        var target = FindInWorld(target_name);
        if (target == null) { System(s, "No player named '" + target_name + "' is online."); return; }
        if (ReferenceEquals(target, s)) { System(s, "You can't whisper yourself."); return; }

        SendJson(target, PacketType.StcChatMessage, new StcChatMessagePacket
        {
            Channel = ChatChannel.Whisper,
            SenderName = s.Entity!.Name,
            Text = body,
        });
        SendJson(s, PacketType.StcChatMessage, new StcChatMessagePacket
        {
            Channel = ChatChannel.Whisper,
            SenderName = "to " + target.Entity!.Name,
            Text = body,
        });
    }

    /// <summary>Find an in-world player by in-game name or account name.</summary>
    ClientSession? FindInWorld(string name)
    {
        foreach (var s in _sessions.Values)
        {
            // Only sessions in the world with an entity are found; lobby sessions never match.
            if (s.State != SessionState.InWorld || s.Entity == null) continue;
            if (string.Equals(s.Entity.Name, name, StringComparison.OrdinalIgnoreCase)) return s;
            // Character name is checked before account name within each session, but the first
            // session that matches either way is returned.
            if (string.Equals(s.Username, name, StringComparison.OrdinalIgnoreCase)) return s;
        }
        return null;
    }

    /// <summary>Announce to everyone in the world — used by the admin console.</summary>
    public void Announce(string text)
    {
        Broadcast(PacketType.StcChatMessage, new StcChatMessagePacket
        {
            Channel = ChatChannel.System,
            SenderName = "",
            Text = "[Server] " + text,
        });
    }

    void Broadcast<T>(PacketType type, T payload)
    {
        // Lobby and connecting sessions get no broadcasts.
        foreach (var s in _sessions.Values)
            if (s.State == SessionState.InWorld) SendJson(s, type, payload);
    }

    public void Dispose()
    {
        foreach (var t in _transports) t.Dispose();
        _saver.Dispose();
    }

    // --- instances & portals -------------------------------------------------

    /// <summary>Live dungeon instances (for the admin console's `zones`).</summary>
    public int InstanceCount => _instanceInfo.Count;

    /// <summary>Portal checks every 5 ticks; idle instances are retired every tick.</summary>
    void StepInstances()
    {
        // Portals are checked every 5 ticks, about six times a second.
        if (Tick % 5 == 0)
        {
            // players stepping on portals
            foreach (var s in _sessions.Values.ToList())
            {
                // Portals are skipped for dead players, during the cooldown, and for sessions with
                // no zone of their own.
                if (s.Entity is not { } e || e.Dead || Tick < s.PortalReadyTick || s.Zone is not { } from) continue;
                foreach (var portal in from.Map.World.DungeonEntrances)
                {
                    if (SimWorld.HorizontalDistance(e.Position, portal.Position) > PortalRadius) continue;
                    // A portal one floor above or below is ignored even when the horizontal
                    // distance is close enough.
                    if (MathF.Abs(e.Position.Y - portal.Position.Y) >= 3f) continue;
                    UsePortal(s, from, portal);
                    // At most one portal fires per session per pass.
                    break;
                }
            }
        }
        // instance lifecycle
        for (var i = _instanceInfo.Count - 1; i >= 0; i--)
        {
            var inst = _instanceInfo[i];
            // An instance counts as empty when no session's zone is this instance.
            var empty = !_sessions.Values.Any(s => s.Zone == inst.Zone);
            if (!empty) { inst.EmptySinceTick = -1; continue; }
            // The first empty pass only starts the clock.
            if (inst.EmptySinceTick < 0) { inst.EmptySinceTick = Tick; continue; }
            // Closes once it has been empty for InstanceIdleTicks, which is Ticks(60f), about a
            // minute; someone coming back resets it.
            if (Tick - inst.EmptySinceTick < InstanceIdleTicks) continue;
            Log($"[Instance] {inst.Dungeon} (party {inst.PartyId}) closed");
            _instanceInfo.RemoveAt(i);
            _instances.Remove(inst.Zone);
        }
    }

    void UsePortal(ClientSession s, Zone from, DungeonEntranceSpawn portal)
    {
        // The cooldown is set first, so a refusal below also waits before trying again.
        s.PortalReadyTick = Tick + PortalCooldownTicks;
        var e = s.Entity!;

        // Back to the overworld, or on to a shared zone; an instanced dungeon has no fixed target.
        Zone? target;
        if (string.Equals(portal.TargetZoneId, Zone.Name, StringComparison.OrdinalIgnoreCase))
            target = Zone;
        else if (!portal.Instanced)
            target = SharedZone(portal.TargetZoneId);
        else target = null;

        if (!portal.Instanced && target == null) { System(s, "That way is sealed."); return; }
        if (target != null)
        {
            if (e.Level < portal.MinLevel) { System(s, $"You must be level {portal.MinLevel} to go there."); return; }
            // Looks for the portal in the target zone that leads back to the zone just left, so
            // the player arrives beside it.
            var twin = target.Map.World.DungeonEntrances.FirstOrDefault(d => string.Equals(d.TargetZoneId, from.Map.Name, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a struct returns its default, with a null TargetZoneId, when no
            // such portal exists.
            var arrive = twin.TargetZoneId != null ? ArrivalBeside(target, twin.Position) : target.Map.Spawn;
            Transfer(s, target, arrive);
            // Null-checked because Transfer returns early without an entity.
            if (s.Entity != null) s.Entity.HomePosition = target.Map.Spawn; // the zone's spawn is "a safe place"
            return;
        }
        if (e.Level < portal.MinLevel) { System(s, $"You must be level {portal.MinLevel} to enter."); return; }
        var members = Parties.MembersOf(s);
        // A solo player always passes the size check.
        if (members != null && members.Count > portal.MaxPlayers) { System(s, $"At most {portal.MaxPlayers} players can enter together."); return; }

        // Party owns (one instance per party), else solo.
        var inst = _instanceInfo.FirstOrDefault(i => i.Dungeon == portal.TargetZoneId
            && (s.PartyId != 0 ? i.PartyId == s.PartyId : i.SoloCharacterId == s.CharacterId));
        if (inst == null)
        {
            // Scaled to the party size at opening; members who join later do not change it.
            inst = CreateInstance(portal.TargetZoneId, s, members?.Count ?? 1);
            if (inst == null) { System(s, "That way is sealed."); return; }
        }
        Transfer(s, inst.Zone, inst.Zone.Map.Spawn);
        System(s, "You enter " + inst.Zone.Map.World.DisplayName + "." + (members is { Count: > 1 } ? " Your party's instance." : ""));
    }

    /// <summary>A shared (non-instanced) zone by name; opened once and kept for everyone.</summary>
    Zone? SharedZone(string name)
    {
        if (_shared.TryGetValue(name, out var z)) return z;
        // A failed load is logged and not cached, so the next try attempts the load again.
        try { z = new Zone(MapRegistry.Load(name), _config); }
        catch (Exception e) { Log("[Zone] can't load " + name + ": " + e.Message); return null; }
        // A new zone starts at its own tick 0; aligning it keeps tick-based timers matching the
        // server's.
        z.World.AlignTick(Tick); // in step with the server
        _shared[name] = z;
        _instances.Add(z); // ticked by TickOnce's loop (despite the name) and shut down with the host
        Log("[Zone] " + name + " opened (shared)");
        return z;
    }

    // --- trades -------------------------------------------------------------

    /// <summary>A trade in flight between two nearby players.</summary>
    sealed class Trade
    {
        public required TradeSide A, B;
        /// <summary>
        /// Once set, cancels and further actions are ignored until the deferred swap has run.
        /// </summary>
        public bool Executing;                       // the atomic swap, once

        // Registered under both, so commands find it by either player.
        public TradeSide SideOf(ClientSession s)     // whose offer is theirs
            => ReferenceEquals(A.Who, s) ? A : B;
        public TradeSide Other(ClientSession s)
            => ReferenceEquals(A.Who, s) ? B : A;
    }

    sealed class TradeSide
    {
        public required ClientSession Who;
        public List<(ushort Item, int Count)> Items = new(); // catalog ids, modest bounded lists
        public int Gold;
        public bool Locked, Confirmed;
    }

    readonly Dictionary<ClientSession, Trade> _trades = new();
    /// <summary>
    /// One pending request per invitee; a new request replaces any earlier one.
    /// </summary>
    readonly Dictionary<ClientSession, ClientSession> _tradeRequests = new(); // invitee -> inviter

    /// <summary>`/trade <name>` · `/trade accept|decline|cancel`, same zone, both present.</summary>
    void HandleTradeCommand(ClientSession s, string arg)
    {
        if (s.Entity is not { } me) return;
        switch (arg.ToLowerInvariant())
        {
            case "accept":
                // The request is removed whether or not the trade then starts.
                if (!_tradeRequests.Remove(s, out var asker) || asker.Entity == null)
                { System(s, "No one is asking to trade."); return; }
                var fail = TradeBlocked(s, asker);
                if (fail != null) { System(s, fail); System(asker, fail); return; }
                var trade = new Trade { A = new TradeSide { Who = asker }, B = new TradeSide { Who = s } };
                // The same trade is stored under both players, so either side finds it.
                _trades[asker] = _trades[s] = trade;
                SendTrade(trade);
                return;
            case "decline":
                if (_tradeRequests.Remove(s, out var no))
                    System(no, me.Name + " declined to trade.");
                return;
            case "cancel":
                CancelTrade(s, me.Name + " cancelled the trade.");
                return;
        }
        if (arg.Length == 0) { System(s, "Usage: /trade <name>"); return; }
        var them = FindInWorld(arg);
        if (them == null || ReferenceEquals(them, s)) { System(s, "No player named '" + arg + "' is here."); return; }
        var blocked = TradeBlocked(s, them);
        if (blocked != null) { System(s, blocked); return; }
        // Asks of the same person from several others keep only the latest.
        _tradeRequests[them] = s;
        System(s, "Asked " + them.Entity!.Name + " to trade.");
        SendJson(them, PacketType.StcInvite, new StcInvitePacket { Kind = InviteKind.Trade, From = me.Name });
    }

    string? TradeBlocked(ClientSession a, ClientSession b)
    {
        if (a.Entity is not { } ea || b.Entity is not { } eb) return "They're not in the world.";
        // A player may have only one trade open.
        if (_trades.ContainsKey(a) || _trades.ContainsKey(b)) return "One of you is already trading.";
        if (!ReferenceEquals(a.Zone, b.Zone) || SimWorld.HorizontalDistance(ea.Position, eb.Position) > TradeRange)
            return "You need to stand close to trade.";
        if (ea.Dead || eb.Dead) return "Not while dead.";
        return null;
    }

    /// <summary>Offer/lock/confirm bundles; executes atomically when both confirmed.</summary>
    void HandleTrade(ClientSession s, CtsTradePacket? pkt)
    {
        // Nothing can change once the swap is queued.
        if (pkt == null || !_trades.TryGetValue(s, out var trade) || trade.Executing) return;
        var side = trade.SideOf(s);
        var other = trade.Other(s);

        switch (pkt.Action)
        {
            case TradeAction.Offer:
                var offer = new List<(ushort, int)>();
                // At most MaxTradeItems (8) entries are read from the offer.
                foreach (var it in pkt.Items.Take(MaxTradeItems))
                {
                    var def = Items.Get(it.Key);
                    if (def is not { } || it.Count <= 0) continue;
                    var have = s.Entity!.Inventory.Where(st => st.ItemId == def.Id).Sum(st => st.Count);
                    var already = offer.Where(x => x.Item1 == def.Id).Sum(x => x.Item2);
                    // Caps each entry at what is still unoffered: holding 5 and listing 3 then 4
                    // gives 3 then 2.
                    var count = Math.Min(it.Count, have - already);
                    if (count > 0) offer.Add((def.Id, count));
                }
                side.Items = offer;
                // Gold is clamped between 0 and what the player holds now; ExecuteTrade checks it
                // again later.
                side.Gold = Math.Clamp(pkt.Gold, 0, s.Entity!.Gold);
                // an offer change resets both sides' state, so neither confirms what they didn't see
                side.Locked = other.Locked = side.Confirmed = other.Confirmed = false;
                break;
            case TradeAction.Lock:
                side.Locked = true;
                break;
            case TradeAction.Unlock:
                // Unlocking takes back both confirmations, since the other side confirmed a locked
                // offer.
                side.Locked = side.Confirmed = other.Confirmed = false;
                break;
            case TradeAction.Confirm:
                // Confirm only counts once both sides are locked.
                if (side.Locked && other.Locked) side.Confirmed = true;
                break;
            case TradeAction.Cancel:
                CancelTrade(s, s.Entity?.Name + " cancelled the trade.");
                return;
        }

        // The trade executes as soon as both sides have confirmed, without a further message.
        if (trade.A.Confirmed && trade.B.Confirmed) ExecuteTrade(trade);
        else SendTrade(trade);
    }

    /// <summary>The swap itself — deferred into the sim, both inventories re-validated by the world.</summary>
    void ExecuteTrade(Trade t)
    {
        t.Executing = true;
        var a = t.A; var b = t.B;
        // The zone is read when the swap is queued; the check inside makes sure both are still in
        // the same zone.
        var zone = ZoneOf(a.Who);
        zone.World.Defer(() =>
        {
            // Removed first so the trade is closed no matter how the swap turns out.
            _trades.Remove(a.Who); _trades.Remove(b.Who);
            // Both still here, both still in the same zone?
            if (a.Who.Entity is not { } ea || b.Who.Entity is not { } eb
                || !ReferenceEquals(a.Who.Zone, b.Who.Zone))
            { CloseTrade(t, "The trade fell through."); return; }

            // The world checks both inventories and gold again at swap time; a changed offer fails
            // instead of duping items.
            var err = zone.World.ExecuteTrade(ea,
                new TradeOffer(a.Items, a.Gold), eb, new TradeOffer(b.Items, b.Gold));
            if (err == ItemError.None)
            {
                CloseTrade(t, "Trade complete.");
                SendInventory(a.Who);
                SendInventory(b.Who);
                Log($"[Trade] {ea.Name} <-> {eb.Name}: {a.Items.Count} item(s)+{a.Gold}g for {b.Items.Count} item(s)+{b.Gold}g");
                Audit.Write("trade", a.Who.AccountId, a.Who.CharacterId, new { gave = Describe(a), received = Describe(b) });
                Audit.Write("trade", b.Who.AccountId, b.Who.CharacterId, new { gave = Describe(b), received = Describe(a) });
            }
            else CloseTrade(t, err == ItemError.BagFull
                ? "Trade failed: not enough bag space." : "Trade failed: an offer changed.");
        });
    }

    static object Describe(TradeSide side) => new
    {
        who = side.Who.Entity?.Name,
        gold = side.Gold,
        items = side.Items.Select(i => new { item = Items.Get(i.Item)?.Key ?? i.Item.ToString(), count = i.Count }).ToList(),
    };

    void CancelTrade(ClientSession s, string message)
    {
        // A trade that is executing cannot be cancelled; the deferred swap closes it itself.
        if (!_trades.TryGetValue(s, out var t) || t.Executing) return;
        _trades.Remove(t.A.Who); _trades.Remove(t.B.Who);
        CloseTrade(t, message);
    }

    void CloseTrade(Trade t, string message)
    {
        foreach (var side in new[] { t.A, t.B })
            if (_sessions.ContainsValue(side.Who))
                SendJson(side.Who, PacketType.StcTradeState, new StcTradeStatePacket
                { Open = false, Partner = t.Other(side.Who).Who.Entity?.Name ?? "", Message = message });
    }

    void SendTrade(Trade t)
    {
        StcTradeStatePacket For(TradeSide me, TradeSide them) => new()
        {
            Open = true,
            Partner = them.Who.Entity?.Name ?? "",
            Mine = Dto(me),
            Theirs = Dto(them),
        };
        TradeSideDto Dto(TradeSide side) => new()
        {
            Items = side.Items.Select(i => new TradeItemDto { Key = Items.Get(i.Item)?.Key ?? "", Count = i.Count }).ToList(),
            Gold = side.Gold, Locked = side.Locked, Confirmed = side.Confirmed,
        };
        foreach (var (sess, me, them) in new[] { (t.A.Who, t.A, t.B), (t.B.Who, t.B, t.A) })
            SendJson(sess, PacketType.StcTradeState, For(me, them));
    }

    /// <summary>Cancel trades whose players walked apart, died, changed zone or left.</summary>
    void StepTrades()
    {
        // Distinct is needed because each trade is stored under both players.
        foreach (var t in _trades.Values.Distinct().ToList())
        {
            if (t.Executing) continue;
            var ea = t.A.Who.Entity; var eb = t.B.Who.Entity;
            var live = ea != null && eb != null && _sessions.ContainsValue(t.A.Who) && _sessions.ContainsValue(t.B.Who)
                       && !ea.Dead && !eb.Dead && ReferenceEquals(t.A.Who.Zone, t.B.Who.Zone)
                       && SimWorld.HorizontalDistance(ea.Position, eb.Position) <= 12f;
            if (!live) { _trades.Remove(t.A.Who); _trades.Remove(t.B.Who); CloseTrade(t, "The trade was cancelled (too far apart)."); }
        }
    }

    /// <summary>A fresh instance per party (or solo character); monsters don't respawn and scale with party size.</summary>
    Instance? CreateInstance(string dungeon, ClientSession owner, int partySize)
    {
        Cross_platform.Sim.World.MapRegistry.LoadedMap map;
        try { map = MapRegistry.Load(dungeon); }
        catch (Exception e) { Log("[Instance] can't load " + dungeon + ": " + e.Message); return null; }
        var zone = new Zone(map, _config);
        zone.World.AlignTick(Tick); // in step with the server
        if (zone.Spawner != null) zone.Spawner.Respawns = false; // bosses stay dead for the instance
        // Each extra member adds 45% monster HP: a party of 3 gets x1.9, a solo player x1.0.
        var scale = 1f + 0.45f * Math.Max(0, partySize - 1); // tougher monsters for bigger parties
        foreach (var e in zone.World.Entities)
            if (e.Kind == EntityKind.Monster) { e.MaxHp *= scale; e.Hp = e.MaxHp; }

        var inst = new Instance
        { Zone = zone, Dungeon = dungeon, PartyId = owner.PartyId,
          SoloCharacterId = owner.PartyId == 0 ? owner.CharacterId : null };
        _instanceInfo.Add(inst);
        _instances.Add(zone);
        Log($"[Instance] {dungeon} opened for {(owner.PartyId != 0 ? $"party {owner.PartyId}" : owner.Username)} ({partySize} player(s), monster HP x{scale:0.0})");
        return inst;
    }

    /// <summary>
    /// Where a character logging in should stand. The overworld always exists; a
    /// dungeon only resumes in its own party's (or solo) instance, and otherwise falls
    /// back to standing on the overworld beside its entrance; any other zone is opened
    /// as a shared zone. Returns a null spot to mean the zone's own spawn point.
    /// </summary>
    (Zone Zone, Vector3? Spot) LoginPlacement(ClientSession s, Cross_platform.Shared.DTOs.CharacterFullStateDto ch)
    {
        var name = ch.ZoneName ?? "";
        // Without a saved zone name, or with resuming turned off, the player starts at the main
        // zone's spawn.
        if (name.Length == 0 || !_config.ResumeWhereLoggedOut) return (Zone, null);

        // They were out on the overworld, which exists at every login.
        if (Same(name, Zone.Map.Name)) return (Zone, SavedSpot(Zone, ch));

        var entrance = Zone.Map.World.DungeonEntrances.FirstOrDefault(d => Same(d.TargetZoneId, name));
        // Only a dungeon reached from the main zone through an instanced entrance counts; other
        // names go through SharedZone.
        if (entrance.TargetZoneId is { } entering && entrance.Instanced)
        {
            var inst = _instanceInfo.FirstOrDefault(i => Same(i.Dungeon, name)
                && (s.PartyId != 0 ? i.PartyId == s.PartyId : i.SoloCharacterId == ch.CharacterId));
            if (inst != null) return (inst.Zone, SavedSpot(inst.Zone, ch) ?? inst.Zone.Map.Spawn);
            // With no matching instance still open, the player is put outside, beside the
            // dungeon's entrance.
            return (Zone, ArrivalBeside(Zone, entrance.Position));
        }

        // A zone that will not load falls back to the main zone's spawn.
        return SharedZone(name) is { } shared
            ? (shared, SavedSpot(shared, ch) ?? shared.Map.Spawn)
            : (Zone, null);
    }

    /// <summary>
    /// A saved position is only honoured where it resolves to a floor just below its own
    /// feet; a stale save — or one with non-finite coordinates — falls back to the zone's
    /// spawn point instead of dropping the character through the world.
    /// </summary>
    static Vector3? SavedSpot(Zone zone, Cross_platform.Shared.DTOs.CharacterFullStateDto ch)
    {
        var saved = new Vector3(ch.PosX, ch.PosY, ch.PosZ);
        // Garbage in the save is not a position.
        if (!float.IsFinite(saved.X) || !float.IsFinite(saved.Y) || !float.IsFinite(saved.Z)) return null;
        var floor = 0f;
        var normal = Vector3.Zero;
        // Looks for ground starting 1.5 units above the saved feet and up to 4 units down; with
        // nothing there the save is ignored.
        if (!zone.World.Collision.GroundBelow(saved.X, saved.Z, saved.Y + 1.5f, 4f, out floor, out normal)) return null;
        // Placed slightly above the floor found so the character does not start inside it.
        return new Vector3(saved.X, floor + 0.05f, saved.Z);
    }

    /// <summary>
    /// Stand a character just beside a portal, on the side facing the zone's spawn,
    /// so they don't arrive on top of it.
    /// </summary>
    static Vector3 ArrivalBeside(Zone zone, Vector3 portal)
    {
        var toward = new Vector2(zone.Map.Spawn.X - portal.X, zone.Map.Spawn.Z - portal.Z);
        // When the spawn sits on the portal there is no direction, so the arrival point steps
        // along +X instead.
        var dir = toward.LengthSquared() > 0.001f ? Vector2.Normalize(toward) : Vector2.UnitX;
        // 4.5 units out is past PortalRadius (2), so the arrival point does not trigger the
        // portal.
        var at = portal + new Vector3(dir.X, 0f, dir.Y) * 4.5f;
        var ground = 0f;
        var normal = Vector3.Zero;
        // Searches from 3 units above the portal down 10 units; with no ground found the height
        // stays at the portal's.
        if (zone.World.Collision.GroundBelow(at.X, at.Z, portal.Y + 3f, 10f, out ground, out normal)) at.Y = ground;
        return at;
    }

    internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
