using System.Numerics;
using Cross_platform.Net;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;

namespace Cross_platform.Server;

/// <summary>
/// One loaded map and the simulation running on it: joins the sessions standing in it to their
/// entities, feeds their inputs to the world each tick, and shows each of them what lies near.
/// </summary>
public sealed class Zone
{
    /// <summary>How many wandering test characters a zone gets when the config asks for them.</summary>
    const int TestPopulation = 3;

    public string Name { get; }
    public MapRegistry.LoadedMap Map { get; }
    public SimWorld World { get; }
    /// <summary>Null for a map without spawn points.</summary>
    public Spawner? Spawner { get; }

    readonly ServerConfig _config;
    readonly List<ClientSession> _players = new();
    readonly ByteWriter _writer = new();

    public Zone(MapRegistry.LoadedMap map, ServerConfig config)
    {
        Map = map;
        Name = map.Name;
        _config = config;
        World = new SimWorld(map);
        if (map.World.SpawnPoints.Count > 0)
        {
            Spawner = new Spawner(World, map.World.SpawnPoints) { NpcFaceToward = map.Spawn, Log = Console.WriteLine };
            Spawner.SpawnAll();
        }
        if (config.SpawnTestPopulation)
        {
            // Spread evenly on a ring around the spawn, so they start apart and in the open.
            for (var i = 0; i < TestPopulation; i++)
            {
                var angle = i * MathF.Tau / TestPopulation;
                var at = map.Spawn + new Vector3(MathF.Sin(angle), 0f, MathF.Cos(angle)) * 8f;
                Archetypes.Spawn(World, "wanderer", at, 1).Name = $"Wanderer {i + 1}";
            }
        }
    }

    /// <summary>
    /// Put a session's character into this zone at <paramref name="at"/> (the map's spawn when
    /// null). <paramref name="resume"/> keeps the saved health and mana; otherwise it starts full.
    /// </summary>
    public Entity AddPlayer(ClientSession s, CharacterFullStateDto ch, Vector3? at, bool resume)
    {
        var e = Archetypes.Spawn(World, Archetypes.ForVocation(ch.Vocation), at ?? Map.Spawn, Math.Max(1, ch.Level));
        e.Name = ch.Name;
        e.Vocation = ch.Vocation;
        e.HomePosition = Map.Spawn;
        e.Xp = ch.CurrentXP;
        e.Gold = ch.Gold;
        e.PassivePoints = ch.PassivePoints;
        e.PvpKills = ch.PvpKills;
        e.PvpDeaths = ch.PvpDeaths;
        e.Bounty = ch.Bounty;
        e.PartyId = s.PartyId;
        for (var i = 0; i < e.PassiveAllocation.Length && i < ch.PassiveAllocation.Length; i++)
            e.PassiveAllocation[i] = ch.PassiveAllocation[i];
        for (var i = 0; i < e.Equipment.Length && i < ch.EquippedItems.Length; i++)
            e.Equipment[i] = ch.EquippedItems[i] is { } worn && Items.Get(worn.ItemKey) is { } def ? def.Id : (ushort)0;
        foreach (var stack in ch.Inventory)
            if (Items.Get(stack.ItemKey) is { } def && stack.Quantity > 0)
                e.Inventory.Add(new ItemStack { ItemId = def.Id, Count = stack.Quantity });
        // The DTO counts potions apart from the bag; in the world they are bag items like any other.
        AddPotions(e, HealthPotion, ch.HealthPotions);
        AddPotions(e, ManaPotion, ch.ManaPotions);
        foreach (var q in ch.ActiveQuests)
            e.ActiveQuests.Add(new ActiveQuest { QuestId = q.QuestId, Progress = (int[])q.Progress.Clone() });
        foreach (var id in ch.CompletedQuestIds) e.CompletedQuestIds.Add(id);

        World.RefreshStats(e);
        if (resume)
        {
            // A character saved at zero health comes back with a sliver rather than as a corpse.
            e.Hp = Math.Clamp(ch.CurrentHealth, 1f, e.MaxHp);
            e.Mana = Math.Clamp(ch.CurrentMana, 0f, e.MaxMana);
        }
        else
        {
            e.Hp = e.MaxHp;
            e.Mana = e.MaxMana;
        }

        s.Entity = e;
        s.Zone = this;
        // Entity ids belong to one world, so what the client was told about another zone is void.
        s.InfoSent.Clear();
        _players.Add(s);
        return e;
    }

    /// <summary>Take a session's character out of the world; its session keeps no entity.</summary>
    public void RemovePlayer(ClientSession s)
    {
        _players.Remove(s);
        if (s.Entity != null) World.Despawn(s.Entity.Id);
        s.Entity = null;
    }

    /// <summary>One server tick: inputs in, the world and its spawner step, each player's view out.</summary>
    public void Tick(SendFn send)
    {
        var next = (uint)(World.Tick + 1);
        foreach (var s in _players)
        {
            if (s.Entity is not { } e) continue;
            var cmd = s.TakeInputFor(next);
            e.MoveX = cmd.MoveX / 127f;
            e.MoveZ = cmd.MoveZ / 127f;
            e.AimPoint = cmd.AimPoint;
            e.TargetId = cmd.TargetId;
            e.CastSlot = cmd.CastSlot;
            e.UseItemSlot = cmd.UseItem ? cmd.ItemSlot : -1;
        }
        World.Step();
        Spawner?.Tick();
        foreach (var s in _players) SendView(s, send);
    }

    /// <summary>What lies within the interest radius, and the one-off info of anything seen for the first time.</summary>
    void SendView(ClientSession s, SendFn send)
    {
        if (s.Entity is not { } me) return;
        var radius = _config.InterestRadius;
        var snapshot = new StcSnapshotPacket { Tick = World.Tick, AckInputTick = s.NewestInputTick };
        foreach (var e in World.Entities)
        {
            if (SimWorld.HorizontalDistance(me.Position, e.Position) > radius) continue;
            if (s.InfoSent.MarkSent(e.Id))
            {
                var info = Protocol.WriteJson(_writer, PacketType.StcEntityInfo, new StcEntityInfoPacket
                { EntityId = e.Id, Name = e.Name, Kind = (int)e.Kind, Archetype = e.Archetype, Level = e.Level });
                send(s, info.Buffer.AsSpan(0, info.Length), Channel.ReliableOrdered);
            }
            snapshot.Entities.Add(new EntityStateDto
            {
                Id = e.Id, X = e.Position.X, Y = e.Position.Y, Z = e.Position.Z, Yaw = e.Yaw,
                Hp = e.Hp, MaxHp = e.MaxHp, Dead = e.Dead,
            });
        }
        foreach (var drop in World.Loot)
        {
            if (SimWorld.HorizontalDistance(me.Position, drop.Position) > radius) continue;
            snapshot.Loot.Add(new LootDto
            {
                DropId = drop.Id, ItemKey = Items.Get(drop.ItemId)?.Key ?? "", Count = drop.Count,
                X = drop.Position.X, Y = drop.Position.Y, Z = drop.Position.Z,
            });
        }
        var w = Protocol.WriteJson(_writer, PacketType.StcSnapshot, snapshot);
        send(s, w.Buffer.AsSpan(0, w.Length), Channel.Unreliable);
    }

    const string HealthPotion = "health_potion";
    const string ManaPotion = "mana_potion";

    static void AddPotions(Entity e, string key, int count)
    {
        if (count > 0 && Items.Get(key) is { } def) e.Inventory.Add(new ItemStack { ItemId = def.Id, Count = count });
    }

    /// <summary>Copy a live entity back into its character, so the state can be saved or sent.</summary>
    public static void CaptureCharacter(Entity e, CharacterFullStateDto ch)
    {
        ch.Level = e.Level;
        ch.CurrentXP = e.Xp;
        ch.MaxHealth = e.MaxHp;
        ch.CurrentHealth = e.Hp;
        ch.MaxMana = e.MaxMana;
        ch.CurrentMana = e.Mana;
        ch.PassivePoints = e.PassivePoints;
        ch.Gold = e.Gold;
        ch.PosX = e.Position.X;
        ch.PosY = e.Position.Y;
        ch.PosZ = e.Position.Z;
        ch.PvpKills = e.PvpKills;
        ch.PvpDeaths = e.PvpDeaths;
        ch.Bounty = e.Bounty;
        ch.PartyId = e.PartyId;
        ch.PassiveAllocation = (int[])e.PassiveAllocation.Clone();

        ch.EquippedItems = new ItemDto[e.Equipment.Length];
        for (var i = 0; i < e.Equipment.Length; i++)
            if (e.Equipment[i] != 0 && Items.Get(e.Equipment[i]) is { } worn) ch.EquippedItems[i] = ToItemDto(worn, 1);

        ch.Inventory = new List<ItemDto>();
        ch.HealthPotions = ch.ManaPotions = 0;
        foreach (var stack in e.Inventory)
        {
            if (Items.Get(stack.ItemId) is not { } def) continue;
            if (def.Key == HealthPotion) ch.HealthPotions += stack.Count;
            else if (def.Key == ManaPotion) ch.ManaPotions += stack.Count;
            else ch.Inventory.Add(ToItemDto(def, stack.Count));
        }

        ch.ActiveQuests = e.ActiveQuests.Select(q => new QuestProgressDto { QuestId = q.QuestId, Progress = (int[])q.Progress.Clone() }).ToList();
        ch.CompletedQuestIds = e.CompletedQuestIds.ToList();
    }

    /// <summary>A stack as the client and the store see it.</summary>
    public static ItemDto ToItemDto(ItemDef def, int quantity) => new()
    {
        ItemKey = def.Key,
        Name = def.DisplayName,
        Type = (int)def.Kind,
        Quantity = quantity,
        EquipData = def.Kind == ItemKind.Equipment ? new EquipmentDataDto
        {
            Slot = def.Slot, Rarity = def.Rarity, Element = def.Element, RequiredLevel = def.RequiredLevel,
            AttackDamage = def.AttackDamage, Armor = def.Armor, MaxHealthBonus = def.MaxHealthBonus, MaxManaBonus = def.MaxManaBonus,
            MoveSpeedBonus = def.MoveSpeedBonus, HealthRegen = def.HealthRegen, ManaRegen = def.ManaRegen, CritChance = def.CritChance,
        } : null,
    };
}
