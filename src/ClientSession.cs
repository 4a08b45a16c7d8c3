using System.Collections.Generic;
using Cross_platform.Net;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Cross_platform.Sim.Core;

namespace Cross_platform.Server;

/// <summary>
/// One connected player. Owns its protocol-visible state, its input queue, and its packet-rate budget.
/// </summary>
public sealed class ClientSession
{
    public int Id { get; }
    /// <summary>Index in the transport's connection table.</summary>
    public int TransportIndex { get; }
    public int Connection { get; }
    public SessionState State { get; set; }
    public string AccountId { get; set; }
    public string Username { get; set; }
    public bool AccountIsAdmin { get; set; }
    public string CharacterId { get; set; }
    public Entity Entity { get; set; }
    public Zone Zone { get; set; }
    public CharacterFullStateDto Character { get; set; }

    /// <summary>Mirror of Character.PartyId, cached outside the ECS so movement broadcasts can read it cheaply.</summary>
    public uint PartyId { get; set; }
    /// <summary>Tick the player left line-of-sight of a lost-portal entrance (0 = never).</summary>
    public int PortalReadyTick { get; set; }

    public EntityInfoSent InfoSent { get; } = new();
    public bool Online { get; set; } = true;

    public bool RosterSent { get; set; }

    public string GuildId { get; set; } = "";

    /// <summary>
    /// Stored as int from a uint tick, so a tick above int.MaxValue would read back negative.
    /// </summary>
    public int NewestInputTick { get; private set; }
    public int InputsDropped { get; private set; }

    /// <summary>Movement/action inputs this player has sent in the current second (rate metric for
    /// observing abuse thresholds).</summary>
    public int InputsThisSecond { get; set; }
    // Rate metrics for observing abuse thresholds.
    public int PacketsThisSecond { get; set; }
    public int BytesThisSecond { get; set; }

    /// <summary>A bcrypt verify is running for this session.</summary>
    public bool AuthInFlight { get; set; }
    /// <summary>Password hash seen by the in-flight login or registration.</summary>
    public string PendingPasswordHash { get; set; }
    /// <summary>Wrong-password attempts on the current connection.</summary>
    public int FailedLogins { get; set; }

    /// <summary>Packet budget window, in server seconds.</summary>
    public int BudgetSecond { get; set; } = -1;
    /// <summary>Ticks, in arrival order, of this player's own say-chat; the rate limit is per player.</summary>
    public List<int> RecentChat { get; } = new();

    readonly SortedDictionary<uint, InputCmd> _inputs = new();
    InputCmd _last = InputCmd.Empty(0);

    public ClientSession(int id, int transportIndex, int connection)
    {
        Id = id;
        TransportIndex = transportIndex;
        Connection = connection;
    }

    /// <summary>Queue a received command. Past commands are dropped; a command more than 60 ticks ahead is ignored.</summary>
    public void OfferInput(in InputCmd cmd, int currentServerTick)
    {
        // Ticks are compared as uint, so a negative server tick wraps to a huge value and every
        // command counts as late; the tick equal to the current one is already too late because it
        // has begun executing.
        if (cmd.Tick <= (uint)currentServerTick) { InputsDropped++; return; }           // too late
        // Window is 60 ticks past now, inclusive: at tick 100 a command for 160 is queued, 161 is
        // ignored without counting as dropped.
        if (cmd.Tick > (uint)(currentServerTick + 60)) return;                           // absurdly early — don't let it sit in the queue
        // A second command for the same tick overwrites the first, so a resent bundle never
        // duplicates an input.
        _inputs[cmd.Tick] = cmd;
    }

    /// <summary>Records the newest tick carried on a received bundle. Lets the sim tell a sender whose
    /// inputs have merely not arrived yet from one whose bundles have stopped entirely.</summary>
    public void NoteBundle(uint newestTick) => NewestInputTick = (int)newestTick;

    /// <summary>The command to execute at a given tick. Forgets everything older. No command → repeat the
    /// last one but zero the action edges, so a lost packet freezes you mid-stride rather than firing twice.</summary>
    public InputCmd TakeInputFor(uint tick)
    {
        while (_inputs.Count > 0)
        {
            // Keys come back in ascending order, so element 0 is the oldest queued tick; the list
            // copy is rebuilt on every pass.
            uint first = new List<uint>(_inputs.Keys)[0];
            if (first >= tick) break;
            _inputs.Remove(first);
        }

        // An exact hit becomes the new baseline that later gaps repeat from.
        if (_inputs.Remove(tick, out InputCmd cmd))
        {
            _last = cmd;
            return cmd;
        }

        // Only movement, aim and target are carried over; everything else stays at its empty
        // default so one-shot actions cannot repeat.
        InputCmd repeat = InputCmd.Empty(tick);
        repeat.MoveX = _last.MoveX;
        repeat.MoveZ = _last.MoveZ;
        repeat.AimPoint = _last.AimPoint;
        repeat.TargetId = _last.TargetId;
        return repeat;
    }
}
