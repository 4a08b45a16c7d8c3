using System.Numerics;
using Cross_platform.Sim.World;

namespace Cross_platform.Sim.Movement;

/// <summary>Body size and walking rules shared by everything that moves.</summary>
public sealed class Tuning
{
    /// <summary>Ground steeper than this (cosine of the slope) is not stood on.</summary>
    public float WalkableCos = 0.7f;
    /// <summary>How far above the ground a placed body floats, so it never starts inside it.</summary>
    public float Skin = 0.02f;
    public float BodyRadius = 0.4f;
    public float BodyHeight = 1.8f;
    /// <summary>Box tops up to this far above the feet are stepped onto, not walked into.</summary>
    public float StepHeight = 0.45f;
    /// <summary>Walking speed when an entity has none of its own.</summary>
    public float MoveSpeed = 5f;
    /// <summary>How far below the feet ground is still found in one step; further is a ledge not walked off.</summary>
    public float MaxDrop = 4f;
}

/// <summary>Moves bodies over the ground and around boxes, without physics.</summary>
public static class KinematicMover
{
    /// <summary>
    /// Whether a body standing at <paramref name="position"/> (its feet) touches no box,
    /// with <paramref name="margin"/> of room around it. Boxes below step height count as floor.
    /// </summary>
    public static bool IsFree(Vector3 position, Tuning tuning, Collision collision, float margin)
    {
        var r = tuning.BodyRadius + margin;
        var min = new Vector3(position.X - r, position.Y + tuning.StepHeight, position.Z - r);
        var max = new Vector3(position.X + r, position.Y + tuning.BodyHeight + margin, position.Z + r);
        return !collision.Overlaps(min, max);
    }

    /// <summary>
    /// One step of walking by <paramref name="delta"/> on the ground: blocked by boxes (sliding
    /// along them axis by axis), stepping up low ones, and never off the map's edge.
    /// </summary>
    public static Vector3 Move(Vector3 from, Vector2 delta, Tuning tuning, Collision collision)
    {
        if (TryStep(from, delta, tuning, collision, out var to)) return to;
        // Blocked: keep whichever axis still goes, so bodies slide along walls.
        if (delta.X != 0 && TryStep(from, new Vector2(delta.X, 0), tuning, collision, out to)) return to;
        if (delta.Y != 0 && TryStep(from, new Vector2(0, delta.Y), tuning, collision, out to)) return to;
        return from;
    }

    static bool TryStep(Vector3 from, Vector2 delta, Tuning tuning, Collision collision, out Vector3 to)
    {
        to = from;
        var x = from.X + delta.X;
        var z = from.Z + delta.Y;
        if (!collision.GroundBelow(x, z, from.Y + tuning.StepHeight, tuning.StepHeight + tuning.MaxDrop, out var y, out var n)
            || n.Y < tuning.WalkableCos)
            return false;
        var candidate = new Vector3(x, y, z);
        if (!IsFree(candidate, tuning, collision, 0f)) return false;
        to = candidate;
        return true;
    }
}
