using System.Numerics;

namespace Cross_platform.Sim.World;

/// <summary>The solid parts of a map: one flat square of ground and axis-aligned boxes.</summary>
public sealed class Collision
{
    readonly Ground _ground;
    readonly List<Box> _boxes;

    public Collision(Ground ground, IEnumerable<Box> boxes)
    {
        _ground = ground;
        _boxes = boxes.ToList();
    }

    public IReadOnlyList<Box> Boxes => _boxes;

    /// <summary>
    /// The highest walkable top at or below <paramref name="fromY"/> and no deeper than
    /// <paramref name="depth"/> under it: the ground inside the map's bounds, or a box top.
    /// </summary>
    public bool GroundBelow(float x, float z, float fromY, float depth, out float y, out Vector3 normal)
    {
        y = float.NegativeInfinity;
        normal = Vector3.UnitY;
        var lowest = fromY - depth;
        if (MathF.Abs(x) <= _ground.HalfSize && MathF.Abs(z) <= _ground.HalfSize)
            Consider(_ground.Height, fromY, lowest, ref y);
        foreach (var b in _boxes)
            if (x >= b.Min.X && x <= b.Max.X && z >= b.Min.Z && z <= b.Max.Z)
                Consider(b.Max.Y, fromY, lowest, ref y);
        return !float.IsNegativeInfinity(y);
    }

    static void Consider(float top, float fromY, float lowest, ref float best)
    {
        if (top <= fromY && top >= lowest && top > best) best = top;
    }

    /// <summary>Whether any box overlaps the given box (touching faces don't count).</summary>
    public bool Overlaps(Vector3 min, Vector3 max)
    {
        foreach (var b in _boxes)
            if (min.X < b.Max.X && max.X > b.Min.X && min.Y < b.Max.Y && max.Y > b.Min.Y
                && min.Z < b.Max.Z && max.Z > b.Min.Z)
                return true;
        return false;
    }
}
