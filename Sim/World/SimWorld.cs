using System.Numerics;
using Cross_platform.Shared.Enums;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Movement;

namespace Cross_platform.Sim.World;

/// <summary>An item lying on the ground; its killer's alone until <see cref="OwnerUntilTick"/>.</summary>
public sealed class LootDrop
{
    public uint Id;
    public ushort ItemId;
    public int Count;
    public Vector3 Position;
    /// <summary>0 when anyone may take it.</summary>
    public uint OwnerId;
    public int OwnerUntilTick;
    public int ExpiresTick;
}

/// <summary>
/// One zone's simulation. The zone sets each player's intent from its input, then calls
/// <see cref="Step"/>; brains set everyone else's. Not thread-safe: the host is single-threaded.
/// </summary>
public sealed partial class SimWorld
{
    /// <summary>How long a dead monster lies before the spawner takes it away.</summary>
    public static readonly int CorpseTicks = SimConfig.Ticks(10f);
    public static readonly int ReviveTicks = SimConfig.Ticks(5f);

    // Ability ids are their cast slots. 0 is the basic attack, whose numbers come from the archetype;
    // 1 a bolt at the target, 2 a nova around the caster, 3 a self-heal.
    static readonly (float Mana, float Cooldown, float Range)[] Abilities =
        { (0f, 0f, 0f), (10f, 1.5f, 15f), (20f, 6f, 6f), (15f, 8f, 0f) };

    readonly List<Entity> _entities = new();
    readonly Dictionary<uint, Entity> _byId = new();
    readonly List<SafeArea> _safeAreas;
    List<Action> _deferred = new();
    uint _nextId = 1;
    uint _nextLootId = 1;

    public SimWorld(MapRegistry.LoadedMap map, uint seed = 1)
    {
        Map = map;
        Collision = map.Collision;
        _safeAreas = map.World.SafeAreas ?? new();
        Rng = new SimRng(seed);
    }

    public MapRegistry.LoadedMap Map { get; }
    public Collision Collision { get; }
    public Tuning Tuning { get; } = new();
    public int Tick { get; private set; }
    public IReadOnlyList<Entity> Entities => _entities;
    /// <summary>What happened in the last step only.</summary>
    public List<SimEvent> Events { get; } = new();
    public List<LootDrop> Loot { get; } = new();
    internal SimRng Rng { get; }

    /// <summary>Sets the tick counter, so a zone opened late keeps the server's clock.</summary>
    public void AlignTick(int tick) => Tick = tick;

    /// <summary>Null when gone.</summary>
    public Entity Get(uint id) => _byId.TryGetValue(id, out var e) ? e : null;

    /// <summary>Gives the entity a fresh id (ids are never reused) and puts it in the world.</summary>
    public Entity Add(Entity e)
    {
        e.Id = _nextId++;
        _entities.Add(e);
        _byId[e.Id] = e;
        return e;
    }

    public void Despawn(uint id)
    {
        if (_byId.Remove(id, out var e)) _entities.Remove(e);
    }

    /// <summary>Runs <paramref name="a"/> inside the next step, before anything moves.</summary>
    public void Defer(Action a) => _deferred.Add(a);

    public static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        float dx = a.X - b.X, dz = a.Z - b.Z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    public bool InSafeArea(Vector3 p) => _safeAreas.Exists(s => HorizontalDistance(s.Center, p) <= s.Radius);

    /// <summary>
    /// Whether <paramref name="a"/> may hurt <paramref name="b"/>: players and monsters fight each
    /// other; NPCs never; two players only when both are flagged and neither stands in a safe area.
    /// </summary>
    public bool Hostile(Entity a, Entity b)
    {
        if (a == null || b == null || a == b || a.Kind == EntityKind.Npc || b.Kind == EntityKind.Npc) return false;
        if (a.Kind == EntityKind.Player && b.Kind == EntityKind.Player)
            return a.PvpFlag && b.PvpFlag && !InSafeArea(a.Position) && !InSafeArea(b.Position);
        return a.Kind != b.Kind;
    }

    /// <summary>Xp needed to go from <paramref name="level"/> to the next.</summary>
    public static int XpToNext(int level) => 100 * level;

    /// <summary>Advance one tick.</summary>
    public void Step()
    {
        Tick++;
        Events.Clear();
        var deferred = _deferred;
        _deferred = new();
        foreach (var a in deferred) a();
        // By index: nothing adds or removes entities during a step, and this allocates nothing.
        for (var i = 0; i < _entities.Count; i++) StepEntity(_entities[i]);
        Loot.RemoveAll(l => Tick >= l.ExpiresTick);
    }

    void StepEntity(Entity e)
    {
        if (e.Dead)
        {
            // Players come back; monsters wait for the spawner to clear them.
            if (e.Kind == EntityKind.Player && Tick - e.DiedTick >= ReviveTicks) Revive(e);
            return;
        }
        e.Brain?.Think(this, e);
        Move(e);
        if (e.CastSlot != 255) Cast(e);
        if (e.UseItemSlot >= 0)
        {
            var key = e.UseItemSlot switch { 0 => "health_potion", 1 => "mana_potion", _ => null };
            e.UseItemSlot = -1; // one use per press
            if (key != null) UseConsumable(e, Items.Get(key).Id);
        }
        if (!e.Dead)
        {
            e.Hp = MathF.Min(e.MaxHp, e.Hp + e.HealthRegen / SimConfig.TickRate);
            e.Mana = MathF.Min(e.MaxMana, e.Mana + e.ManaRegen / SimConfig.TickRate);
        }
    }

    void Move(Entity e)
    {
        var wish = new Vector2(e.MoveX, e.MoveZ);
        if (!float.IsFinite(wish.X) || !float.IsFinite(wish.Y) || wish.LengthSquared() < 1e-4f) return;
        if (wish.LengthSquared() > 1f) wish = Vector2.Normalize(wish);
        var speed = e.MoveSpeed > 0 ? e.MoveSpeed : Tuning.MoveSpeed;
        e.Position = KinematicMover.Move(e.Position, wish * (speed / SimConfig.TickRate), Tuning, Collision);
        e.Yaw = MathF.Atan2(wish.X, wish.Y);
    }

    void Cast(Entity e)
    {
        int slot = e.CastSlot;
        if (slot >= Abilities.Length || Tick < e.CastReadyTick[slot]) return;
        var (mana, cooldown, range) = Abilities[slot];
        var target = Get(e.TargetId);
        if (slot == 0)
        {
            var arch = Archetypes.Get(e.Archetype);
            if (arch == null || !CanHit(e, target, arch.AttackRange)) return;
            cooldown = arch.AttackCooldown;
        }
        else if (e.Mana < mana || (slot == 1 && !CanHit(e, target, range))) return;

        e.Mana -= mana;
        e.CastReadyTick[slot] = Tick + SimConfig.Ticks(cooldown);
        if (slot >= 2) target = slot == 3 ? e : null; // the nova aims at no one, the heal at oneself
        if (target != null && target != e)
            e.Yaw = MathF.Atan2(target.Position.X - e.Position.X, target.Position.Z - e.Position.Z);
        Events.Add(new SimEvent { Type = SimEventType.AbilityCast, A = e.Id, B = target?.Id ?? 0, Ability = slot });

        switch (slot)
        {
            case 0: Hit(e, target, e.Attack); break;
            case 1: Hit(e, target, e.Attack * 2f + 8f); break;
            case 2:
                foreach (var o in _entities.ToArray())
                    if (CanHit(e, o, range)) Hit(e, o, e.Attack * 1.5f);
                break;
            case 3: e.Hp = MathF.Min(e.MaxHp, e.Hp + e.MaxHp * 0.3f); break;
        }
    }

    bool CanHit(Entity a, Entity t, float range)
        => t != null && !t.Dead && Hostile(a, t) && HorizontalDistance(a.Position, t.Position) <= range;

    void Hit(Entity attacker, Entity target, float amount)
    {
        var crit = Rng.NextFloat() < attacker.CritChance;
        // Armor softens a hit: 50 armor halves it.
        var dmg = amount * (crit ? 2f : 1f) * 50f / (50f + MathF.Max(0f, target.Armor));
        target.Hp -= dmg;
        attacker.LastCombatTick = target.LastCombatTick = Tick;
        Events.Add(new SimEvent { Type = SimEventType.Damage, A = attacker.Id, B = target.Id, Amount = dmg });
        if (target.Hp <= 0f) Kill(attacker, target);
    }

    void Kill(Entity killer, Entity victim)
    {
        victim.Hp = 0f;
        victim.Dead = true;
        victim.DiedTick = Tick;
        victim.MoveX = victim.MoveZ = 0f;
        victim.CastSlot = 255;
        Events.Add(new SimEvent { Type = SimEventType.Kill, A = killer.Id, B = victim.Id });

        if (victim.Kind == EntityKind.Monster && killer.Kind == EntityKind.Player)
        {
            if (Archetypes.Get(victim.Archetype) is { } arch)
            {
                GrantXp(killer, arch.Xp * victim.Level);
                killer.Gold += arch.GoldMin + (int)(Rng.NextFloat() * (arch.GoldMax - arch.GoldMin + 1));
                foreach (var l in arch.Loot)
                    if (Rng.NextFloat() < l.Chance && Items.Get(l.ItemKey) is { } item)
                        DropLoot(item.Id, l.Count, victim.Position, killer.Id);
            }
            AdvanceQuests(killer, ObjectiveKind.Kill, victim.Archetype);
        }
        else if (victim.Kind == EntityKind.Player && killer.Kind == EntityKind.Player)
        {
            killer.PvpKills++;
            victim.PvpDeaths++;
            // The bounty on the victim is paid to the killer, and a killer becomes worth hunting.
            killer.Gold += victim.Bounty;
            victim.Bounty = 0;
            killer.Bounty += 50;
        }
    }

    /// <summary>Adds xp; each level gained gives a passive point, fresh stats and a full heal.</summary>
    public void GrantXp(Entity e, int xp)
    {
        e.Xp += Math.Max(0, xp);
        var levelled = false;
        while (e.Xp >= XpToNext(e.Level))
        {
            e.Xp -= XpToNext(e.Level);
            e.Level++;
            e.PassivePoints++;
            levelled = true;
        }
        if (!levelled) return;
        RefreshStats(e);
        e.Hp = e.MaxHp;
        e.Mana = e.MaxMana;
    }

    void Revive(Entity e)
    {
        e.Dead = false;
        e.DiedTick = -1;
        e.Position = e.HomePosition;
        e.Yaw = e.HomeYaw;
        e.Hp = e.MaxHp;
        e.Mana = e.MaxMana;
    }

    /// <summary>
    /// Recomputes max hp/mana, attack, armor, speed, regen and crit from the archetype and level,
    /// passives and equipped items, and clamps hp and mana to the new maximums.
    /// </summary>
    public void RefreshStats(Entity e)
    {
        var a = Archetypes.Get(e.Archetype);
        var grow = 1f + 0.1f * (e.Level - 1);
        var p = e.PassiveAllocation;
        var hp = (a?.Hp ?? 100f) * grow + 10f * p[(int)PassiveStat.Vitality];
        var mana = (a?.Mana ?? 0f) * grow + 10f * p[(int)PassiveStat.Wisdom];
        var attack = (a?.Attack ?? 0f) * grow + 2f * p[(int)PassiveStat.Might];
        var armor = (a?.Armor ?? 0f) + 2f * p[(int)PassiveStat.Fortitude];
        var speed = a?.Speed ?? Tuning.MoveSpeed;
        var hpRegen = a?.HpRegen ?? 0f;
        var manaRegen = a?.ManaRegen ?? 0f;
        var crit = e.Kind == EntityKind.Player ? 0.05f : 0f;
        foreach (var id in e.Equipment)
        {
            if (Items.Get(id) is not { } d) continue;
            hp += d.MaxHealthBonus; mana += d.MaxManaBonus; attack += d.AttackDamage; armor += d.Armor;
            speed += d.MoveSpeedBonus; hpRegen += d.HealthRegen; manaRegen += d.ManaRegen; crit += d.CritChance;
        }
        e.MaxHp = hp; e.MaxMana = mana; e.Attack = attack; e.Armor = armor;
        e.MoveSpeed = speed; e.HealthRegen = hpRegen; e.ManaRegen = manaRegen; e.CritChance = crit;
        e.Hp = MathF.Min(e.Hp, e.MaxHp);
        e.Mana = MathF.Min(e.Mana, e.MaxMana);
    }

    public static bool IsQuestComplete(QuestDef def, ActiveQuest q)
    {
        if (def == null || q == null) return false;
        for (var i = 0; i < def.Objectives.Length; i++)
            if (i >= q.Progress.Length || q.Progress[i] < def.Objectives[i].Count) return false;
        return true;
    }

    bool AdvanceQuests(Entity e, ObjectiveKind kind, string target)
    {
        var any = false;
        foreach (var aq in e.ActiveQuests)
        {
            if (Quests.Get(aq.QuestId) is not { } def) continue;
            for (var i = 0; i < def.Objectives.Length && i < aq.Progress.Length; i++)
            {
                var o = def.Objectives[i];
                if (o.Kind != kind || !string.Equals(o.Target, target, StringComparison.OrdinalIgnoreCase)
                    || aq.Progress[i] >= o.Count) continue;
                aq.Progress[i]++;
                any = true;
            }
        }
        if (any) Events.Add(new SimEvent { Type = SimEventType.QuestProgress, A = e.Id });
        return any;
    }

    void DropLoot(ushort itemId, int count, Vector3 at, uint owner)
    {
        // A little scatter, so several drops don't sit on one spot.
        var offset = new Vector3(Rng.Range(-0.8f, 0.8f), 0f, Rng.Range(-0.8f, 0.8f));
        Loot.Add(new LootDrop
        {
            Id = _nextLootId++, ItemId = itemId, Count = count, Position = at + offset, OwnerId = owner,
            OwnerUntilTick = Tick + SimConfig.Ticks(30f), ExpiresTick = Tick + SimConfig.Ticks(120f),
        });
    }
}
