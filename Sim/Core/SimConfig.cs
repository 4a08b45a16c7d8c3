namespace Cross_platform.Sim.Core;

/// <summary>The simulation's fixed rate.</summary>
public static class SimConfig
{
    public const int TickRate = 30;

    /// <summary>Seconds to whole ticks, rounded to the nearest.</summary>
    public static int Ticks(float seconds) => (int)MathF.Round(seconds * TickRate);
}

/// <summary>A small seeded generator (xorshift32), so a seed always replays the same world.</summary>
public sealed class SimRng
{
    uint _state;

    public SimRng(uint seed) => _state = seed == 0 ? 0x9E3779B9u : seed;

    public uint NextUInt()
    {
        _state ^= _state << 13;
        _state ^= _state >> 17;
        _state ^= _state << 5;
        return _state;
    }

    /// <summary>Uniform in [0, 1).</summary>
    public float NextFloat() => (NextUInt() >> 8) / 16777216f;

    public float Range(float min, float max) => min + (max - min) * NextFloat();
}
