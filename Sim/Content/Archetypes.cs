using System.Numerics;
using Cross_platform.Shared.Enums;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;

namespace Cross_platform.Sim.Content;

/// <summary>A chance that a killed monster drops some of an item.</summary>
public sealed record LootEntry(string ItemKey, float Chance, int Count = 1);

/// <summary>What a kind of entity is: its stats at level 1, how it fights, what it gives.</summary>
public sealed class ArchetypeDef
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public EntityKind Kind { get; init; }
    public float Hp { get; init; }
    public float Mana { get; init; }
    /// <summary>Damage of the basic attack (cast slot 0).</summary>
    public float Attack { get; init; }
    public float Armor { get; init; }
    public float AttackRange { get; init; } = 2f;
    /// <summary>Seconds between basic attacks.</summary>
    public float AttackCooldown { get; init; } = 1.5f;
    public float Speed { get; init; } = 5f;
    public float HpRegen { get; init; }
    public float ManaRegen { get; init; }
    /// <summary>How near a player must come for a monster to chase it.</summary>
    public float AggroRadius { get; init; }
    /// <summary>How far from home a monster follows before it turns back.</summary>
    public float LeashRadius { get; init; } = 25f;
    /// <summary>Xp per level of the monster killed.</summary>
    public int Xp { get; init; }
    public int GoldMin { get; init; }
    public int GoldMax { get; init; }
    public LootEntry[] Loot { get; init; } = Array.Empty<LootEntry>();
    /// <summary>Seconds before the spawner fills an emptied slot again.</summary>
    public float RespawnMin { get; init; } = 20f;
    public float RespawnMax { get; init; } = 40f;
    /// <summary>The shop an NPC keeps; "" when none.</summary>
    public string ShopId { get; init; } = "";
    public string Greeting { get; init; } = "";
}

/// <summary>Every archetype, and spawning one into a world.</summary>
public static class Archetypes
{
    static readonly ArchetypeDef[] All =
    {
        new() { Key = "mage", Name = "Mage", Kind = EntityKind.Player, Hp = 100, Mana = 80, Attack = 12, Armor = 2,
                AttackRange = 10f, AttackCooldown = 0.8f, Speed = 5f, HpRegen = 1f, ManaRegen = 2f },
        // The test population: players on the map that only walk about.
        new() { Key = "wanderer", Name = "Wanderer", Kind = EntityKind.Player, Hp = 80, Speed = 2.5f, HpRegen = 2f },
        new() { Key = "forest_wolf", Name = "Forest Wolf", Kind = EntityKind.Monster, Hp = 60, Attack = 6, Armor = 1,
                AttackRange = 2f, AttackCooldown = 1.5f, Speed = 4.5f, AggroRadius = 10f, LeashRadius = 25f, Xp = 35,
                GoldMin = 1, GoldMax = 5, Loot = new[] { new LootEntry("wolf_pelt", 0.6f), new LootEntry("health_potion", 0.1f) } },
        new() { Key = "crypt_ghoul", Name = "Crypt Ghoul", Kind = EntityKind.Monster, Hp = 90, Attack = 9, Armor = 3,
                AttackRange = 2f, AttackCooldown = 1.6f, Speed = 4f, AggroRadius = 9f, LeashRadius = 20f, Xp = 50,
                GoldMin = 3, GoldMax = 8, Loot = new[] { new LootEntry("health_potion", 0.2f), new LootEntry("mana_potion", 0.2f) } },
        new() { Key = "crypt_lord", Name = "The Crypt Lord", Kind = EntityKind.Monster, Hp = 400, Attack = 18, Armor = 6,
                AttackRange = 2.5f, AttackCooldown = 2f, Speed = 3.5f, AggroRadius = 12f, LeashRadius = 18f, Xp = 120,
                GoldMin = 40, GoldMax = 80, Loot = new[] { new LootEntry("lich_circlet", 1f) },
                RespawnMin = 300f, RespawnMax = 300f },
        new() { Key = "elder_maren", Name = "Elder Maren", Kind = EntityKind.Npc, Hp = 100,
                Greeting = "The wolves grow bold, traveller. Will you help us?" },
        new() { Key = "merchant_greta", Name = "Greta the Merchant", Kind = EntityKind.Npc, Hp = 100,
                ShopId = "general_store", Greeting = "Potions, armour, staves. Gold first." },
    };

    /// <summary>Null when unknown.</summary>
    public static ArchetypeDef Get(string key)
        => key == null ? null : Array.Find(All, a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>The archetype a player of this vocation is spawned as (Mage is the only one).</summary>
    public static string ForVocation(VocationId vocation) => "mage";

    /// <summary>
    /// Adds one of <paramref name="key"/> to the world at full health: named, levelled, at home where
    /// it stands, with a brain for monsters and the test population. Throws for an unknown key.
    /// </summary>
    public static Entity Spawn(SimWorld world, string key, Vector3 position, int level)
    {
        var a = Get(key) ?? throw new ArgumentException("Unknown archetype: " + key);
        var e = new Entity
        {
            Kind = a.Kind, Name = a.Name, Archetype = a.Key, Level = Math.Max(1, level),
            Position = position, HomePosition = position,
            Brain = a.Kind == EntityKind.Monster ? new MonsterBrain()
                  : a.Key == "wanderer" ? new WandererBrain() : null,
        };
        world.Add(e);
        world.RefreshStats(e);
        e.Hp = e.MaxHp;
        e.Mana = e.MaxMana;
        return e;
    }
}
