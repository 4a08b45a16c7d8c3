using System.Numerics;

namespace Cross_platform.Net;

/// <summary>
/// One tick of a player's intent, as the client sends it. Every field is untrusted until the
/// host sanitizes it.
/// </summary>
public struct InputCmd
{
    /// <summary>Server tick this command is meant for.</summary>
    public uint Tick;
    /// <summary>Movement stick, -127..127 on each axis.</summary>
    public sbyte MoveX, MoveZ;
    public Vector3 AimPoint;
    /// <summary>Targeted entity id; 0 = none.</summary>
    public uint TargetId;
    /// <summary>Ability slot 0-5; 255 = no cast.</summary>
    public byte CastSlot;
    /// <summary>Quick-slot 0-2, used only when <see cref="UseItem"/> is set (0 is a real slot).</summary>
    public byte ItemSlot;
    public bool UseItem;

    public const byte NoCast = 255;

    /// <summary>A command for that tick that does nothing: no movement, no cast, no item use.</summary>
    public static InputCmd Empty(uint tick) => new() { Tick = tick, CastSlot = NoCast };
}

/// <summary>
/// Per session: which entities' one-off info (name, kind, level...) the client already has,
/// so it is sent once rather than in every snapshot.
/// </summary>
public sealed class EntityInfoSent
{
    readonly HashSet<uint> _sent = new();

    /// <summary>True the first time for an id (send the info now), false after.</summary>
    public bool MarkSent(uint id) => _sent.Add(id);
    /// <summary>New zone or reconnect: the client knows nothing.</summary>
    public void Clear() => _sent.Clear();
}
