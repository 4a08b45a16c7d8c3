using Cross_platform.Shared.Enums;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;

namespace Cross_platform.Sim.World;

// Bag, equipment, loot, quests, crafting, passives, shops and trades: the operations the host
// calls, each all-or-nothing and answering with its error enum.
public sealed partial class SimWorld
{
    /// <summary>Stacks a bag holds.</summary>
    public const int BagSlots = 24;
    /// <summary>How near a player must stand to pick loot up.</summary>
    public const float PickupReach = 4f;
    public static readonly int PotionCooldownTicks = SimConfig.Ticks(3f);

    public static int CountOf(Entity e, ushort itemId)
    {
        var n = 0;
        foreach (var s in e.Inventory) if (s.ItemId == itemId) n += s.Count;
        return n;
    }

    /// <summary>Puts all of them in the bag, or none when they don't fit.</summary>
    static bool AddItems(Entity e, ushort itemId, int count)
    {
        if (Items.Get(itemId) is not { } def || count <= 0) return false;
        var cap = Math.Max(1, def.StackSize);
        long room = (long)Math.Max(0, BagSlots - e.Inventory.Count) * cap;
        foreach (var s in e.Inventory) if (s.ItemId == itemId) room += Math.Max(0, cap - s.Count);
        if (room < count) return false;
        foreach (var s in e.Inventory)
        {
            if (count == 0) break;
            if (s.ItemId != itemId || s.Count >= cap) continue;
            var n = Math.Min(cap - s.Count, count);
            s.Count += n;
            count -= n;
        }
        for (; count > 0; count -= Math.Min(cap, count))
            e.Inventory.Add(new ItemStack { ItemId = itemId, Count = Math.Min(cap, count) });
        return true;
    }

    /// <summary>Takes <paramref name="count"/> out; the caller has checked they are there.</summary>
    static void RemoveItems(Entity e, ushort itemId, int count)
    {
        for (var i = e.Inventory.Count - 1; i >= 0 && count > 0; i--)
        {
            var s = e.Inventory[i];
            if (s.ItemId != itemId) continue;
            var n = Math.Min(s.Count, count);
            s.Count -= n;
            count -= n;
            if (s.Count == 0) e.Inventory.RemoveAt(i);
        }
    }

    // A copy of the bag to roll back to when a multi-part change can't finish.
    static List<ItemStack> Snapshot(Entity e) => e.Inventory.Select(s => new ItemStack { ItemId = s.ItemId, Count = s.Count }).ToList();

    static void Restore(Entity e, List<ItemStack> bag)
    {
        e.Inventory.Clear();
        e.Inventory.AddRange(bag);
    }

    public ItemError GiveItem(Entity e, ushort itemId, int count)
    {
        if (Items.Get(itemId) == null || count <= 0) return ItemError.Missing;
        return AddItems(e, itemId, count) ? ItemError.None : ItemError.BagFull;
    }

    /// <summary>Moves the item from the bag to its slot; what was there goes back to the bag.</summary>
    public ItemError EquipItem(Entity e, ushort itemId)
    {
        if (Items.Get(itemId) is not { } def) return ItemError.Missing;
        if (def.Kind != ItemKind.Equipment) return ItemError.NoEquipSlot;
        if (CountOf(e, itemId) < 1) return ItemError.Missing;
        if (e.Level < def.RequiredLevel) return ItemError.LevelTooLow;
        var slot = (int)def.Slot;
        var old = e.Equipment[slot];
        // Equipment doesn't stack, so taking it out frees the stack the old one needs.
        RemoveItems(e, itemId, 1);
        if (old != 0) AddItems(e, old, 1);
        e.Equipment[slot] = itemId;
        RefreshStats(e);
        return ItemError.None;
    }

    public ItemError UnequipItem(Entity e, EquipSlot slot)
    {
        var i = (int)slot;
        if (i < 0 || i >= e.Equipment.Length || e.Equipment[i] == 0) return ItemError.NoEquipSlot;
        if (!AddItems(e, e.Equipment[i], 1)) return ItemError.BagFull;
        e.Equipment[i] = 0;
        RefreshStats(e);
        return ItemError.None;
    }

    /// <summary>Drinks a potion from the bag; potions share one cooldown.</summary>
    public ItemError UseConsumable(Entity e, ushort itemId)
    {
        if (Items.Get(itemId) is not { } def) return ItemError.Missing;
        if (def.Kind != ItemKind.Consumable || e.Dead) return ItemError.NotConsumable;
        if (CountOf(e, itemId) < 1) return ItemError.Missing;
        if (Tick < e.PotionReadyTick) return ItemError.OnCooldown;
        RemoveItems(e, itemId, 1);
        e.Hp = MathF.Min(e.MaxHp, e.Hp + def.Heal);
        e.Mana = MathF.Min(e.MaxMana, e.Mana + def.ManaRestore);
        e.PotionReadyTick = Tick + PotionCooldownTicks;
        return ItemError.None;
    }

    /// <summary>Leaves items at the player's feet, free for anyone to take.</summary>
    public ItemError DropOnGround(Entity e, ushort itemId, int count)
    {
        if (count <= 0 || CountOf(e, itemId) < count) return ItemError.Missing;
        RemoveItems(e, itemId, count);
        DropLoot(itemId, count, e.Position, 0);
        return ItemError.None;
    }

    public ItemError PickupLoot(Entity e, uint dropId)
    {
        var drop = Loot.Find(l => l.Id == dropId);
        if (drop == null || e.Dead || HorizontalDistance(e.Position, drop.Position) > PickupReach) return ItemError.Missing;
        if (drop.OwnerId != 0 && drop.OwnerId != e.Id && Tick < drop.OwnerUntilTick) return ItemError.NotYourLoot;
        if (!AddItems(e, drop.ItemId, drop.Count)) return ItemError.BagFull;
        Loot.Remove(drop);
        return ItemError.None;
    }

    public QuestError AcceptQuest(Entity e, string questId)
    {
        if (Quests.Get(questId) is not { } def) return QuestError.Unknown;
        if (e.CompletedQuestIds.Contains(def.Id)) return QuestError.AlreadyCompleted;
        if (e.ActiveQuests.Exists(q => q.QuestId == def.Id)) return QuestError.AlreadyActive;
        if (e.Level < def.RequiredLevel) return QuestError.Level;
        if (def.RequiresQuestId.Length > 0 && !e.CompletedQuestIds.Contains(def.RequiresQuestId)) return QuestError.Prereq;
        e.ActiveQuests.Add(new ActiveQuest { QuestId = def.Id, Progress = new int[def.Objectives.Length] });
        return QuestError.None;
    }

    /// <summary>Pays a finished quest's rewards; an item that doesn't fit the bag lands at the player's feet.</summary>
    public QuestError TurnInQuest(Entity e, string questId)
    {
        if (Quests.Get(questId) is not { } def) return QuestError.Unknown;
        var q = e.ActiveQuests.Find(a => a.QuestId == def.Id);
        if (q == null) return QuestError.NotActive;
        if (!IsQuestComplete(def, q)) return QuestError.Incomplete;
        e.ActiveQuests.Remove(q);
        e.CompletedQuestIds.Add(def.Id);
        e.Gold += def.RewardGold;
        if (Items.Get(def.RewardItem) is { } item && !AddItems(e, item.Id, def.RewardItemCount))
            DropLoot(item.Id, def.RewardItemCount, e.Position, e.Id);
        GrantXp(e, def.RewardXp);
        return QuestError.None;
    }

    public QuestError AbandonQuest(Entity e, string questId)
        => e.ActiveQuests.RemoveAll(q => string.Equals(q.QuestId, questId, StringComparison.OrdinalIgnoreCase)) > 0
            ? QuestError.None : QuestError.NotActive;

    /// <summary>Counts talking to an NPC towards talk objectives; true when one advanced.</summary>
    public bool NoteQuestTalk(Entity e, string npcKey) => AdvanceQuests(e, ObjectiveKind.Talk, npcKey);

    public CraftError Craft(Entity e, string recipeId, int count)
    {
        if (Recipes.Get(recipeId) is not { } r) return CraftError.Unknown;
        count = Math.Max(1, count);
        if (e.Level < r.RequiredLevel) return CraftError.Level;
        // Long, so a huge count can't wrap around to a small need.
        foreach (var (item, n) in r.Ingredients)
            if (CountOf(e, item) < (long)n * count) return CraftError.Missing;
        var bag = Snapshot(e);
        foreach (var (item, n) in r.Ingredients) RemoveItems(e, item, n * count);
        if (AddItems(e, r.ResultItemId, r.ResultCount * count)) return CraftError.None;
        Restore(e, bag);
        return CraftError.BagFull;
    }

    public PassiveError AllocatePassive(Entity e, PassiveStat stat, int n)
    {
        if (n <= 0 || (int)stat < 0 || (int)stat >= e.PassiveAllocation.Length) return PassiveError.BadAmount;
        if (e.PassivePoints < n) return PassiveError.NoPoints;
        e.PassivePoints -= n;
        e.PassiveAllocation[(int)stat] += n;
        RefreshStats(e);
        return PassiveError.None;
    }

    public ItemError BuyItem(Entity e, string shopId, ushort itemId, int count)
    {
        if (Shops.Get(shopId) is not { } shop || !shop.ItemIds.Contains(itemId) || Items.Get(itemId) is not { } def || count <= 0)
            return ItemError.Missing;
        var cost = (long)Shops.BuyPrice(shop, def) * count;
        if (cost > e.Gold) return ItemError.NotEnoughGold;
        if (!AddItems(e, itemId, count)) return ItemError.BagFull;
        e.Gold -= (int)cost;
        return ItemError.None;
    }

    public ItemError SellItem(Entity e, string shopId, ushort itemId, int count)
    {
        if (Shops.Get(shopId) == null || Items.Get(itemId) is not { } def || count <= 0 || CountOf(e, itemId) < count)
            return ItemError.Missing;
        RemoveItems(e, itemId, count);
        e.Gold += Shops.SellPrice(def) * count;
        return ItemError.None;
    }

    /// <summary>
    /// Swaps two offers at once, checking again that each side still holds what it offers (else
    /// Missing) and can take what it gets (else BagFull). Nothing moves unless everything does.
    /// </summary>
    public ItemError ExecuteTrade(Entity ea, TradeOffer offerA, Entity eb, TradeOffer offerB)
    {
        if (ea == null || eb == null || ea == eb || !Holds(ea, offerA) || !Holds(eb, offerB)) return ItemError.Missing;
        var bagA = Snapshot(ea);
        var bagB = Snapshot(eb);
        foreach (var (item, n) in offerA.Items) RemoveItems(ea, item, n);
        foreach (var (item, n) in offerB.Items) RemoveItems(eb, item, n);
        var fits = offerB.Items.All(i => AddItems(ea, i.Item, i.Count)) && offerA.Items.All(i => AddItems(eb, i.Item, i.Count));
        if (!fits)
        {
            Restore(ea, bagA);
            Restore(eb, bagB);
            return ItemError.BagFull;
        }
        ea.Gold += offerB.Gold - offerA.Gold;
        eb.Gold += offerA.Gold - offerB.Gold;
        return ItemError.None;
    }

    static bool Holds(Entity e, TradeOffer o)
        => o != null && o.Gold >= 0 && o.Gold <= e.Gold
           && o.Items.All(i => i.Count > 0 && Items.Get(i.Item) != null)
           && o.Items.GroupBy(i => i.Item).All(g => CountOf(e, g.Key) >= g.Sum(i => (long)i.Count));
}
