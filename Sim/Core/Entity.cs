using System.Numerics;
using Cross_platform.Shared.Enums;

namespace Cross_platform.Sim.Core;

/// <summary>Monsters are spawned by the spawner and fought; Monster and Mob name the same kind.</summary>
public enum EntityKind { Player, Npc, Monster, Mob = Monster }

public enum RespawnMode { Manual, DespawnAfterCorpse }

/// <summary>Something that sets an entity's intent each tick in place of a player's input.</summary>
public interface IBrain
{
    void Think(Cross_platform.Sim.World.SimWorld world, Entity self);
}

/// <summary>A stack of one item in a bag.</summary>
public sealed class ItemStack
{
    public ushort ItemId { get; set; }
    public int Count { get; set; }
}

/// <summary>A quest in progress: one count per objective.</summary>
public sealed class ActiveQuest
{
    public string QuestId { get; set; } = "";
    public int[] Progress { get; set; } = Array.Empty<int>();
}

/// <summary>
/// Anything in the world: players, NPCs, monsters. Its intent (move, aim, target, cast,
/// item use) is set each tick by the zone from the player's input, or by its brain.
/// </summary>
public sealed class Entity
{
    public uint Id { get; set; }
    public EntityKind Kind { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Archetype key.</summary>
    public string Archetype { get; set; } = "";
    /// <summary>Null for a player steered by a client.</summary>
    public IBrain Brain { get; set; }
    public VocationId Vocation { get; set; }

    public Vector3 Position { get; set; }
    public float Yaw { get; set; }
    /// <summary>Where a monster returns to and a dead player revives ("a safe place").</summary>
    public Vector3 HomePosition { get; set; }
    public float HomeYaw { get; set; }

    public bool Dead { get; set; }
    public int DiedTick { get; set; } = -1;
    public RespawnMode RespawnMode { get; set; }
    public float Hp { get; set; }
    public float MaxHp { get; set; }
    public float Mana { get; set; }
    public float MaxMana { get; set; }
    public int Level { get; set; } = 1;
    public int Xp { get; set; }
    public int Gold { get; set; }
    public uint PartyId { get; set; }

    // combat stats, derived by SimWorld.RefreshStats
    public float Attack { get; set; }
    public float Armor { get; set; }
    public float MoveSpeed { get; set; }
    public float HealthRegen { get; set; }
    public float ManaRegen { get; set; }
    public float CritChance { get; set; }

    public bool PvpFlag { get; set; }
    public int PvpKills { get; set; }
    public int PvpDeaths { get; set; }
    public int Bounty { get; set; }

    public List<ItemStack> Inventory { get; } = new();
    /// <summary>Item id per <see cref="EquipSlot"/>; 0 is empty.</summary>
    public ushort[] Equipment { get; } = new ushort[4];
    public List<ActiveQuest> ActiveQuests { get; } = new();
    public HashSet<string> CompletedQuestIds { get; } = new();
    public int PassivePoints { get; set; }
    /// <summary>Points spent per <see cref="PassiveStat"/>.</summary>
    public int[] PassiveAllocation { get; } = new int[4];

    // intent for the next step
    /// <summary>Wish direction on the ground, each axis -1..1.</summary>
    public float MoveX { get; set; }
    public float MoveZ { get; set; }
    public Vector3 AimPoint { get; set; }
    public uint TargetId { get; set; }
    /// <summary>0-5 casts that slot's ability; 255 casts nothing.</summary>
    public byte CastSlot { get; set; } = 255;
    /// <summary>Quick slot 0-2 to use this step; -1 uses nothing.</summary>
    public int UseItemSlot { get; set; } = -1;

    // timers, in ticks
    public int[] CastReadyTick { get; } = new int[6];
    public int PotionReadyTick { get; set; }
    public int LastCombatTick { get; set; } = -10000;
}
