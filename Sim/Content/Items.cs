/*
 * Holds the fixed item catalogue. ItemDef carries one item's stats, price and stack limit, and
 * Items keeps every definition in one static array that Get searches linearly by key (ignoring
 * case) or by numeric id, returning null when nothing matches. StarterWeaponFor returns the same
 * key whatever vocation it is given.
 */
using Cross_platform.Shared.Enums;

namespace Cross_platform.Sim.Content;

/// <summary>An item: equipment, a potion or a crafting material.</summary>
public sealed class ItemDef
{
    /// <summary>
    /// The id used in bags, equipment, shops and recipes. The catalogue starts at 1 because
    /// Entity.Equipment treats 0 as an empty slot. Get(ushort) returns the first match, so each id
    /// must be unique.
    /// </summary>
    public ushort Id { get; init; }
    /// <summary>
    /// Get(string) compares keys ignoring case and returns the first match, so keys must differ by
    /// more than case.
    /// </summary>
    public string Key { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public ItemKind Kind { get; init; }
    /// <summary>
    /// Only meaningful for Equipment. EquipItem casts it to an int index into the four-entry
    /// Entity.Equipment array.
    /// </summary>
    public EquipSlot Slot { get; init; }
    public ItemRarity Rarity { get; init; }
    public Element Element { get; init; }
    /// <summary>
    /// EquipItem refuses with LevelTooLow while the entity's level is below this.
    /// </summary>
    public int RequiredLevel { get; init; } = 1;
    public float AttackDamage { get; init; }
    public float Armor { get; init; }
    public float MaxHealthBonus { get; init; }
    public float MaxManaBonus { get; init; }
    public float MoveSpeedBonus { get; init; }
    public float HealthRegen { get; init; }
    public float ManaRegen { get; init; }
    public float CritChance { get; init; }
    /// <summary>What a shop asks for it; it buys it back for a quarter.</summary>
    public int Price { get; init; }
    /// <summary>
    /// Caps one bag stack. AddItems treats anything below 1 as 1, so equipment never stacks. For
    /// example, adding 45 health potions (20 per stack) to an empty bag makes stacks of 20, 20 and
    /// 5.
    /// </summary>
    public int StackSize { get; init; } = 1;
    /// <summary>Restored by a consumable.</summary>
    public float Heal { get; init; }
    /// <summary>
    /// UseConsumable adds this together with Heal, each clamped to the entity's maximum.
    /// </summary>
    public float ManaRestore { get; init; }
}

/// <summary>Every item, by key and by id.</summary>
public static class Items
{
    /// <summary>
    /// Recipes and Shops resolve keys from this array during their static initialisation, so
    /// renaming or removing a key used there makes those types fail to initialise.
    /// </summary>
    static readonly ItemDef[] _all =
    {
        new() { Id = 1, Key = "apprentice_staff", DisplayName = "Apprentice Staff", Kind = ItemKind.Equipment, Slot = EquipSlot.Weapon,
                Element = Element.Arcane, AttackDamage = 6, MaxManaBonus = 10, Price = 20 },
        new() { Id = 2, Key = "health_potion", DisplayName = "Health Potion", Kind = ItemKind.Consumable, Heal = 50, Price = 10, StackSize = 20 },
        new() { Id = 3, Key = "mana_potion", DisplayName = "Mana Potion", Kind = ItemKind.Consumable, ManaRestore = 40, Price = 10, StackSize = 20 },
        new() { Id = 4, Key = "wolf_pelt", DisplayName = "Wolf Pelt", Kind = ItemKind.Material, Price = 4, StackSize = 20 },
        new() { Id = 5, Key = "pelt_cap", DisplayName = "Pelt Cap", Kind = ItemKind.Equipment, Slot = EquipSlot.Head,
                Armor = 3, MaxHealthBonus = 10, Price = 30 },
        new() { Id = 6, Key = "leather_vest", DisplayName = "Leather Vest", Kind = ItemKind.Equipment, Slot = EquipSlot.Chest,
                Armor = 4, HealthRegen = 0.5f, Price = 40 },
        new() { Id = 7, Key = "oak_staff", DisplayName = "Oak Staff of Embers", Kind = ItemKind.Equipment, Slot = EquipSlot.Weapon,
                Rarity = ItemRarity.Uncommon, Element = Element.Fire, RequiredLevel = 3, AttackDamage = 12, CritChance = 0.05f, Price = 120 },
        new() { Id = 8, Key = "traveler_leggings", DisplayName = "Traveler's Leggings", Kind = ItemKind.Equipment, Slot = EquipSlot.Legs,
                RequiredLevel = 2, Armor = 2, MoveSpeedBonus = 0.5f, Price = 60 },
        new() { Id = 9, Key = "lich_circlet", DisplayName = "Lich Circlet", Kind = ItemKind.Equipment, Slot = EquipSlot.Head,
                Rarity = ItemRarity.Rare, Element = Element.Frost, RequiredLevel = 3, Armor = 5, MaxManaBonus = 30, ManaRegen = 1, Price = 200 },
    };

    public static IReadOnlyList<ItemDef> All => _all;

    /// <summary>Null when unknown.</summary>
    public static ItemDef Get(string key)
        => key == null ? null : Array.Find(_all, i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Null when unknown.</summary>
    public static ItemDef Get(ushort id) => Array.Find(_all, i => i.Id == id);

    /// <summary>The weapon a new character of this vocation starts with.</summary>
    public static string StarterWeaponFor(VocationId vocation) => "apprentice_staff";
}
