using System.Numerics;
using System.Text.Json;

namespace Cross_platform.Sim.World;

/// <summary>A portal on a map: where it stands and where it leads.</summary>
public struct DungeonEntranceSpawn
{
    /// <summary>The map it leads to; null only in a default (not found) value.</summary>
    public string TargetZoneId;
    public Vector3 Position;
    /// <summary>True for a dungeon opened per party (or solo); false for a shared zone or the way back.</summary>
    public bool Instanced;
    public int MinLevel;
    public int MaxPlayers;
}

/// <summary>Where the spawner keeps <see cref="Count"/> of an archetype within <see cref="Radius"/>.</summary>
public sealed class SpawnPoint
{
    /// <summary>Archetype key.</summary>
    public string Kind = "";
    public Vector3 Position;
    public int Count = 1;
    public float Radius;
    public int Level = 1;
}

/// <summary>A circle on the ground where players can't fight each other.</summary>
public sealed class SafeArea
{
    public Vector3 Center;
    public float Radius;
}

/// <summary>An axis-aligned solid box.</summary>
public sealed class Box
{
    public Vector3 Min;
    public Vector3 Max;
}

/// <summary>A square of flat ground centred on the origin.</summary>
public sealed class Ground
{
    public float Height;
    public float HalfSize = 50f;
}

/// <summary>A map as its JSON file holds it.</summary>
public sealed class MapData
{
    public string DisplayName = "";
    public Vector3 Spawn;
    public Ground Ground = new();
    public List<Box> Boxes = new();
    public List<SafeArea> SafeAreas = new();
    public List<SpawnPoint> SpawnPoints = new();
    public List<DungeonEntranceSpawn> DungeonEntrances = new();
}

/// <summary>Loads maps shipped as <c>maps/&lt;name&gt;.json</c> beside the program.</summary>
public static class MapRegistry
{
    /// <summary>A map ready for a zone: its data and the collision built from it.</summary>
    public sealed class LoadedMap
    {
        public string Name { get; init; } = "";
        public Vector3 Spawn { get; init; }
        public MapData World { get; init; }
        public Collision Collision { get; init; }
    }

    static readonly JsonSerializerOptions Json = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };

    /// <summary>Throws when the map is unknown or its file is not a map.</summary>
    public static LoadedMap Load(string name)
    {
        // A name is a file name, never a path, so a client-supplied zone can't reach elsewhere.
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains(".."))
            throw new ArgumentException("Bad map name: " + name);
        var path = Path.Combine(AppContext.BaseDirectory, "maps", name + ".json");
        if (!File.Exists(path)) throw new FileNotFoundException("No such map: " + name, path);
        var data = JsonSerializer.Deserialize<MapData>(File.ReadAllText(path), Json)
                   ?? throw new InvalidDataException("Empty map: " + name);
        return new LoadedMap { Name = name, Spawn = data.Spawn, World = data, Collision = new Collision(data.Ground, data.Boxes) };
    }
}
