using Cross_platform.Shared.Enums;

namespace Cross_platform.Shared.DTOs;

/// <summary>
/// Everything a character is, as the store keeps it and the client is sent it.
/// Potions are counted in <see cref="HealthPotions"/> and <see cref="ManaPotions"/>;
/// <see cref="Inventory"/> holds every other stack.
/// </summary>
public class CharacterFullStateDto
{
    public string CharacterId { get; set; } = "";
    public string Name { get; set; } = "";
    public VocationId Vocation { get; set; }
    public int Level { get; set; } = 1;
    public int CurrentXP { get; set; }
    public float MaxHealth { get; set; }
    public float CurrentHealth { get; set; }
    public float MaxMana { get; set; }
    public float CurrentMana { get; set; }
    public int PassivePoints { get; set; }
    public byte Appearance { get; set; }
    public int HealthPotions { get; set; }
    public int ManaPotions { get; set; }
    public int Gold { get; set; }
    public float PosX { get; set; }
    public float PosY { get; set; }
    public float PosZ { get; set; }
    /// <summary>One entry per <see cref="EquipSlot"/>; null is an empty slot.</summary>
    public ItemDto[] EquippedItems { get; set; } = new ItemDto[4];
    public List<ItemDto> Inventory { get; set; } = new();
    /// <summary>Points spent per <see cref="PassiveStat"/>.</summary>
    public int[] PassiveAllocation { get; set; } = new int[4];
    public List<QuestProgressDto> ActiveQuests { get; set; } = new();
    public List<string> CompletedQuestIds { get; set; } = new();
    public DateTime LastSaved { get; set; }
    public int PvpKills { get; set; }
    public int PvpDeaths { get; set; }
    public int Bounty { get; set; }
    public string GuildId { get; set; } = "";
    /// <summary>The map the character was last in; empty means the main world.</summary>
    public string ZoneName { get; set; } = "";
    public uint PartyId { get; set; }
}

/// <summary>An active quest and the count reached on each of its objectives.</summary>
public class QuestProgressDto
{
    public string QuestId { get; set; } = "";
    public int[] Progress { get; set; } = Array.Empty<int>();
}

/// <summary>A stack of one item, with what the client shows of it.</summary>
public class ItemDto
{
    public string ItemKey { get; set; } = "";
    public string Name { get; set; } = "";
    public int Type { get; set; }
    public int Quantity { get; set; }
    public EquipmentDataDto EquipData { get; set; }
}

public class CharacterSummaryDto
{
    public string CharacterId { get; set; } = "";
    public string Name { get; set; } = "";
    public VocationId Vocation { get; set; }
    public int Level { get; set; }
    public byte Appearance { get; set; }
    public DateTime LastLogin { get; set; }
}

public class PartyMemberDto
{
    public uint EntityId { get; set; }
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public float Hp { get; set; }
    public float MaxHp { get; set; }
    public float Mana { get; set; }
    public float MaxMana { get; set; }
    public bool Dead { get; set; }
    public bool IsLeader { get; set; }
    public bool Offline { get; set; }
}

public class TopEntryDto
{
    public string Name { get; set; } = "";
    public int Kills { get; set; }
    public int Deaths { get; set; }
    public int Bounty { get; set; }
}

public class GuildMemberDto
{
    public string Name { get; set; } = "";
    public bool IsLeader { get; set; }
    public bool Online { get; set; }
}

public class ShopItemDto
{
    public string ItemKey { get; set; } = "";
    public string Name { get; set; } = "";
    public int Type { get; set; }
    public int BuyPrice { get; set; }
    public EquipmentDataDto EquipData { get; set; }
}

public class EquipmentDataDto
{
    public EquipSlot Slot { get; set; }
    public ItemRarity Rarity { get; set; }
    public Element Element { get; set; }
    public int RequiredLevel { get; set; }
    public float AttackDamage { get; set; }
    public float Armor { get; set; }
    public float MaxHealthBonus { get; set; }
    public float MaxManaBonus { get; set; }
    public float MoveSpeedBonus { get; set; }
    public float HealthRegen { get; set; }
    public float ManaRegen { get; set; }
    public float CritChance { get; set; }
}

public class TradeSideDto
{
    public List<TradeItemDto> Items { get; set; } = new();
    public int Gold { get; set; }
    public bool Locked { get; set; }
    public bool Confirmed { get; set; }
}

public class TradeItemDto
{
    public string Key { get; set; } = "";
    public int Count { get; set; }
}

/// <summary>One entity as a snapshot shows it; its name and kind come once, in <c>StcEntityInfoPacket</c>.</summary>
public class EntityStateDto
{
    public uint Id { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
    public float Hp { get; set; }
    public float MaxHp { get; set; }
    public bool Dead { get; set; }
}

/// <summary>Loot lying on the ground.</summary>
public class LootDto
{
    public uint DropId { get; set; }
    public string ItemKey { get; set; } = "";
    public int Count { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
}
