/*
 * Tests the simulation without a server. Each test loads verdant_vale into a fresh SimWorld, sets
 * intent fields on entities (MoveX, TargetId, CastSlot), calls Step and then inspects entity
 * fields, the step's Events, the ground Loot, or the error codes returned by the item, quest,
 * craft and trade calls. Small helpers cover spawning a level-1 mage, stepping n times, looking up
 * item ids and killing a one-hp monster.
 */
using System.Numerics;
using Cross_platform.Shared.Enums;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;
using Xunit;

namespace Cross_platform.Tests;

/// <summary>The simulation as a zone drives it: intent in, Step, look at the world.</summary>
public class SimTests
{
    // Far from the spawn's safe area and from every spawn point of verdant_vale.
    static readonly Vector3 Field = new(30, 0, 30);

    /// <summary>
    /// Every test gets its own world, so no entity, loot or quest state carries over between tests.
    /// </summary>
    static SimWorld NewWorld() => new(MapRegistry.Load("verdant_vale"));

    static Entity Mage(SimWorld w, Vector3 at) => Archetypes.Spawn(w, "mage", at, 1);

    static void Steps(SimWorld w, int n) { for (var i = 0; i < n; i++) w.Step(); }

    /// <summary>
    /// Maps an item key to the numeric id the world's item calls take.
    /// </summary>
    static ushort Id(string key) => Items.Get(key).Id;

    /// <summary>Kills a fresh one-hp monster beside the player with basic attacks.</summary>
    static void Slay(SimWorld w, Entity p, string archetype, int level = 1)
    {
        var m = Archetypes.Spawn(w, archetype, p.Position + new Vector3(3, 0, 0), level);
        m.Hp = 1;
        p.TargetId = m.Id;
        p.CastSlot = 0;
        for (var i = 0; i < 60 && !m.Dead; i++) w.Step();
        p.CastSlot = 255;
        Assert.True(m.Dead);
    }

    [Fact]
    public void A_box_stops_a_walking_player()
    {
        var w = NewWorld();
        // The mage starts at x 4 and walks toward +x. It should stop one body radius short of the
        // rock's face at x 6, and the lower bound of 5 proves it actually moved.
        var p = Mage(w, new Vector3(4, 0, -6)); // the rock spans x 6..8, z -8..-4
        p.MoveX = 1;
        Steps(w, 60);
        Assert.InRange(p.Position.X, 5f, 6f - w.Tuning.BodyRadius + 0.01f);
        Assert.Equal(0f, p.Position.Y);
    }

    [Fact]
    public void A_bolt_that_kills_a_monster_gives_xp_and_a_level()
    {
        var w = NewWorld();
        var p = Mage(w, Field);
        // The level-3 wolf stands 8 units away with one hp, so a single step with the slot 1 bolt
        // both casts and kills it.
        var wolf = Archetypes.Spawn(w, "forest_wolf", Field + new Vector3(8, 0, 0), 3);
        wolf.Hp = 1;
        p.TargetId = wolf.Id;
        p.CastSlot = 1;
        w.Step();
        Assert.Contains(w.Events, e => e is { Type: SimEventType.AbilityCast, Ability: 1 } && e.A == p.Id && e.B == wolf.Id);
        Assert.Contains(w.Events, e => e.Type == SimEventType.Kill && e.A == p.Id && e.B == wolf.Id);
        Assert.True(wolf.Dead);
        // 35 xp a level times 3 = 105: one level, 5 over.
        Assert.Equal((2, 5, 1), (p.Level, p.Xp, p.PassivePoints));
        // The level-up also refills the player's hp.
        Assert.Equal(p.MaxHp, p.Hp);
    }

    [Fact]
    public void Pvp_needs_both_flags_and_no_safe_area()
    {
        var w = NewWorld();
        var a = Mage(w, Field);
        var b = Mage(w, Field + new Vector3(3, 0, 0));
        a.PvpFlag = true;
        a.TargetId = b.Id;
        a.CastSlot = 0;
        // Only the attacker is flagged, so no damage is dealt.
        w.Step();
        Assert.DoesNotContain(w.Events, e => e.Type == SimEventType.Damage);

        b.PvpFlag = true;
        a.Position = new Vector3(1, 0, 0);
        b.Position = new Vector3(3, 0, 0); // both in the spawn's safe area
        // Both are flagged now, but both stand in the spawn's safe area, so there is still no
        // damage.
        w.Step();
        Assert.DoesNotContain(w.Events, e => e.Type == SimEventType.Damage);

        a.Position = Field;
        b.Position = Field + new Vector3(3, 0, 0);
        b.Hp = 1;
        b.Bounty = 30;
        // In the field the hit lands and kills b. The killer takes b's 30-point bounty as 30 gold,
        // a's own bounty becomes 50, and b's drops to 0.
        w.Step();
        Assert.Contains(w.Events, e => e.Type == SimEventType.Kill && e.A == a.Id && e.B == b.Id);
        Assert.Equal((1, 1, 30, 50, 0), (a.PvpKills, b.PvpDeaths, a.Gold, a.Bounty, b.Bounty));
    }

    [Fact]
    public void A_monster_attacks_a_nearby_player_then_goes_home_and_heals()
    {
        var w = NewWorld();
        var wolf = Archetypes.Spawn(w, "forest_wolf", Field, 1);
        var p = Mage(w, Field + new Vector3(5, 0, 0));
        // The wolf spawns at Field with the player 5 units off; within 60 steps it leaves its spot
        // and hurts the player.
        Steps(w, 60);
        Assert.True(p.Hp < p.MaxHp);
        Assert.True(SimWorld.HorizontalDistance(wolf.Position, Field) > 1f);

        p.Position = new Vector3(-40, 0, 40); // out of its sight
        wolf.Hp = 10;
        // With the player 40 units away, 300 steps bring the wolf back within half a unit of its
        // spawn with full hp.
        Steps(w, 300);
        Assert.True(SimWorld.HorizontalDistance(wolf.Position, Field) <= 0.5f);
        Assert.Equal(wolf.MaxHp, wolf.Hp);
    }

    [Fact]
    public void A_dead_player_revives_at_home()
    {
        var w = NewWorld();
        Archetypes.Spawn(w, "forest_wolf", Field, 1);
        var p = Mage(w, Field + new Vector3(1.5f, 0, 0));
        p.HomePosition = Vector3.Zero;
        p.Hp = 1;
        // Up to 90 steps next to a wolf kill the one-hp player; after ReviveTicks more steps, it
        // is back at HomePosition with full hp and mana.
        for (var i = 0; i < 90 && !p.Dead; i++) w.Step();
        Assert.True(p.Dead);
        Steps(w, SimWorld.ReviveTicks);
        Assert.False(p.Dead);
        Assert.Equal(Vector3.Zero, p.Position);
        Assert.Equal((p.MaxHp, p.MaxMana), (p.Hp, p.Mana));
    }

    [Fact]
    public void A_map_that_cannot_load_throws()
        => Assert.ThrowsAny<Exception>(() => MapRegistry.Load("no_such_map"));

    [Fact]
    public void Equipment_bag_and_loot_rules()
    {
        var w = NewWorld();
        var p = Mage(w, Field);
        var other = Mage(w, Field + new Vector3(1, 0, 0));

        w.GiveItem(p, Id("oak_staff"), 1);
        // The staff is above a level-1 mage's level. Unequipping an empty legs slot and equipping
        // a pelt, which has no slot, both give NoEquipSlot.
        Assert.Equal(ItemError.LevelTooLow, w.EquipItem(p, Id("oak_staff")));
        Assert.Equal(ItemError.NoEquipSlot, w.UnequipItem(p, EquipSlot.Legs));
        Assert.Equal(ItemError.NoEquipSlot, w.EquipItem(p, Id("wolf_pelt")));
        var armor = p.Armor;
        w.GiveItem(p, Id("leather_vest"), 1);
        Assert.Equal(ItemError.None, w.EquipItem(p, Id("leather_vest")));
        Assert.True(p.Armor > armor);
        // Equipping moves the vest out of the bag, so the bag count drops to zero.
        Assert.Equal(0, SimWorld.CountOf(p, Id("leather_vest")));

        // The boss always drops its circlet, and it is the killer's first.
        Slay(w, p, "crypt_lord", 3);
        var drop = Assert.Single(w.Loot);
        // Another player cannot pick up a drop that belongs to the killer.
        Assert.Equal(ItemError.NotYourLoot, w.PickupLoot(other, drop.Id));

        // This fills every free bag slot with vests, as the BagFull results that follow show.
        Assert.Equal(ItemError.None, w.GiveItem(p, Id("leather_vest"), SimWorld.BagSlots - p.Inventory.Count));
        Assert.Equal(ItemError.BagFull, w.GiveItem(p, Id("health_potion"), 1));
        Assert.Equal(ItemError.BagFull, w.PickupLoot(p, drop.Id));
        // Taking the vest off also needs a free bag slot.
        Assert.Equal(ItemError.BagFull, w.UnequipItem(p, EquipSlot.Chest));
        // Dropping two vests frees room, so the circlet can then be picked up.
        w.DropOnGround(p, Id("leather_vest"), 2);
        Assert.Equal(ItemError.None, w.PickupLoot(p, drop.Id));
        Assert.Equal(1, SimWorld.CountOf(p, Id("lich_circlet")));
    }

    [Fact]
    public void A_quest_needs_its_prerequisite_and_pays_when_done()
    {
        var w = NewWorld();
        var p = Mage(w, Field);
        // meet_greta cannot be accepted until wolf_cull is finished, as the later acceptance
        // shows.
        Assert.Equal(QuestError.Prereq, w.AcceptQuest(p, "meet_greta"));
        Assert.Equal(QuestError.None, w.AcceptQuest(p, "wolf_cull"));
        Slay(w, p, "forest_wolf");
        // One wolf is not enough; after three kills, the quest entry reports complete.
        Assert.Equal(QuestError.Incomplete, w.TurnInQuest(p, "wolf_cull"));
        Slay(w, p, "forest_wolf");
        Slay(w, p, "forest_wolf");
        Assert.True(SimWorld.IsQuestComplete(Quests.Get("wolf_cull"), p.ActiveQuests[0]));

        var gold = p.Gold;
        var potions = SimWorld.CountOf(p, Id("health_potion"));
        Assert.Equal(QuestError.None, w.TurnInQuest(p, "wolf_cull"));
        // Turning in pays 25 gold and three health potions.
        Assert.Equal((gold + 25, potions + 3), (p.Gold, SimWorld.CountOf(p, Id("health_potion"))));
        Assert.Contains("wolf_cull", p.CompletedQuestIds);

        Assert.Equal(QuestError.None, w.AcceptQuest(p, "meet_greta"));
        // Talking to merchant_greta counts for meet_greta and makes it ready to turn in.
        Assert.True(w.NoteQuestTalk(p, "merchant_greta"));
        Assert.Equal(QuestError.None, w.TurnInQuest(p, "meet_greta"));
    }

    [Fact]
    public void Crafting_shops_and_trades()
    {
        var w = NewWorld();
        var a = Mage(w, Field);
        var b = Mage(w, Field + new Vector3(1, 0, 0));
        ushort pelt = Id("wolf_pelt"), potion = Id("health_potion");

        Assert.Equal(CraftError.Missing, w.Craft(a, "pelt_cap", 1));
        w.GiveItem(a, pelt, 5);
        // A pelt cap takes three pelts: 5 become 2, and one cap is added.
        Assert.Equal(CraftError.None, w.Craft(a, "pelt_cap", 1));
        Assert.Equal((2, 1), (SimWorld.CountOf(a, pelt), SimWorld.CountOf(a, Id("pelt_cap"))));

        Assert.Equal(ItemError.NotEnoughGold, w.BuyItem(b, "general_store", potion, 1));
        b.Gold = 10;
        // A potion from the general store costs 10 gold, so b is left with none.
        Assert.Equal(ItemError.None, w.BuyItem(b, "general_store", potion, 1));
        Assert.Equal(0, b.Gold);

        // a's offer names more pelts than a holds now: nothing moves.
        a.Gold = 10;
        var stale = new TradeOffer(new() { (pelt, 3) }, 10);
        // The trade fails as a whole: neither gold nor items move for either side.
        Assert.Equal(ItemError.Missing, w.ExecuteTrade(a, stale, b, new TradeOffer(new() { (potion, 1) }, 0)));
        Assert.Equal((2, 10, 1), (SimWorld.CountOf(a, pelt), a.Gold, SimWorld.CountOf(b, potion)));

        var good = new TradeOffer(new() { (pelt, 2) }, 10);
        Assert.Equal(ItemError.None, w.ExecuteTrade(a, good, b, new TradeOffer(new() { (potion, 1) }, 0)));
        // The valid swap moves a's two pelts and 10 gold to b, and b's potion to a.
        Assert.Equal((0, 0, 1), (SimWorld.CountOf(a, pelt), a.Gold, SimWorld.CountOf(a, potion)));
        Assert.Equal((2, 10, 0), (SimWorld.CountOf(b, pelt), b.Gold, SimWorld.CountOf(b, potion)));
    }
}
