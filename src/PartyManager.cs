/*
 * Keeps parties in memory as lists of sessions keyed by an id that counts up from 1, with 0 on a
 * session meaning no party. An invite maps the invitee to the inviter, and accepting creates the
 * inviter's party if it has none. On disconnect GoOffline records the tick; a reconnecting session
 * with the same CharacterId takes over the old slot through Reclaim, or Expire calls Leave once
 * GraceTicks have passed. SetParty keeps the session's PartyId and its entity's PartyId in step.
 */
using System;
using System.Collections.Generic;
using Cross_platform.Sim.Core;

namespace Cross_platform.Server;

/// <summary>
/// Runtime-only party service. Grace stops an unexpected disconnect from erasing the group.
/// </summary>
public sealed class PartyManager
{
    public const int MaxSize = 5;
    /// <summary>Ticks to hold a party slot open after a member disconnects (120 seconds), so
    /// losing connectivity for a moment no longer costs anyone their party.</summary>
    public static readonly int GraceTicks = SimConfig.Ticks(120f);
    readonly Dictionary<uint, List<ClientSession>> _parties = new();
    readonly Dictionary<ClientSession, ClientSession> _invites = new();
    uint _nextId = 1;
    /// <summary>
    /// Offline party members mapped to the tick they went offline.
    /// </summary>
    readonly Dictionary<ClientSession, int> _offline = new();

    public bool IsOffline(ClientSession s) => _offline.ContainsKey(s);
    /// <summary>
    /// Returns the live member list, not a copy; null when the player has no party.
    /// </summary>
    public IReadOnlyList<ClientSession> MembersOf(ClientSession s) =>
        s.PartyId != 0 && _parties.TryGetValue(s.PartyId, out List<ClientSession> members) ? members : null;

    public string Invite(ClientSession from, ClientSession to)
    {
        if (from == to) return "You can't invite yourself.";
        if (to.PartyId != 0 && to.PartyId == from.PartyId) return Name(to) + " is already in your party.";
        if (to.PartyId != 0) return Name(to) + " is already in a party.";
        IReadOnlyList<ClientSession> existing = MembersOf(from);
        if (existing != null && existing.Count >= MaxSize) return "Your party is full.";
        _invites[to] = from;
        return null;
    }

    public ClientSession Accept(ClientSession s, out string error)
    {
        error = null;
        // A missing invite and an inviter without an entity give the same message.
        if (!_invites.Remove(s, out ClientSession from) || from.Entity == null) { error = "You have no pending party invite."; return null; }
        if (s.PartyId != 0) Leave(s);
        // A new party is numbered from _nextId: the first accept creates party 1 holding the
        // inviter, the next new party gets 2.
        if (from.PartyId == 0) { uint id = _nextId++; _parties[id] = new List<ClientSession> { from }; SetParty(from, id); }
        List<ClientSession> members = _parties[from.PartyId];
        // With MaxSize 5, a party of four accepts the newcomer; a party of five refuses.
        if (members.Count >= MaxSize) { error = "That party is full."; return null; }
        members.Add(s);
        SetParty(s, from.PartyId);
        return from;
    }

    public ClientSession Decline(ClientSession s) => _invites.Remove(s, out ClientSession from) ? from : null;

    public IReadOnlyList<ClientSession> Leave(ClientSession s)
    {
        _invites.Remove(s);
        _offline.Remove(s);
        if (s.PartyId == 0 || !_parties.TryGetValue(s.PartyId, out List<ClientSession> members))
        { SetParty(s, 0); return Array.Empty<ClientSession>(); }
        uint id = s.PartyId;
        members.Remove(s);
        SetParty(s, 0);
        // A party left with one member dissolves: in a party of two, the other member's PartyId
        // goes to 0 and the party is removed. The array lets the caller notify them after the list
        // is gone; otherwise the live list of remaining members is returned.
        if (members.Count <= 1)
        {
            foreach (ClientSession remaining in members) { SetParty(remaining, 0); _offline.Remove(remaining); }
            _parties.Remove(id);
            return members.ToArray();
        }
        return members;
    }

    public void GoOffline(ClientSession s, int tick)
    {
        _invites.Remove(s);
        // Keys are copied because removing from a Dictionary while enumerating it throws.
        foreach (ClientSession pending in new List<ClientSession>(_invites.Keys))
            if (_invites[pending] == s) _invites.Remove(pending);
        // Only players in a party are marked offline, so Reclaim and Expire ignore everyone else.
        if (MembersOf(s) != null) _offline[s] = tick;
    }

    public ClientSession Reclaim(ClientSession fresh)
    {
        foreach (ClientSession gone in _offline.Keys)
        {
            // Matched by CharacterId, since a reconnect arrives as a new session object.
            if (gone.CharacterId != fresh.CharacterId || !_parties.TryGetValue(gone.PartyId, out List<ClientSession> members)) continue;
            _offline.Remove(gone);
            int index = members.IndexOf(gone);
            if (index < 0) return null;
            // The fresh session takes the old one's index, so member order is kept; the method
            // returns right after removing from _offline, so enumeration does not continue.
            members[index] = fresh;
            SetParty(fresh, gone.PartyId);
            gone.PartyId = 0;
            return gone;
        }
        return null;
    }

    public List<(ClientSession Old, IReadOnlyList<ClientSession> Affected)> Expire(int tick)
    {
        var result = new List<(ClientSession, IReadOnlyList<ClientSession>)>();
        // Iterates a copy because both this loop and Leave remove entries from _offline.
        foreach ((ClientSession s, int since) in new List<KeyValuePair<ClientSession, int>>(_offline))
            if (tick - since >= GraceTicks) { _offline.Remove(s); result.Add((s, Leave(s))); }
        return result;
    }

    public static void Sync(ClientSession s) { if (s.Entity != null) s.Entity.PartyId = s.PartyId; }
    static void SetParty(ClientSession s, uint id) { s.PartyId = id; Sync(s); }
    static string Name(ClientSession s) => s.Entity?.Name ?? s.Username ?? "?";
}
