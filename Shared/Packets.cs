/*
 * Defines the one-byte packet type at the head of every packet and the classes whose JSON follows
 * that byte. Client-to-server values count up from 1 and server-to-client values from 64, so the
 * two ranges do not overlap. Input, Ping and StcPong have no class here, because Protocol writes
 * them as fixed binary layouts. Every other type is sent as one of the Cts or Stc classes below,
 * written by Protocol.WriteJson and read back by Protocol.ReadJson. Strings and lists start out
 * empty, so a property absent from the JSON reads as empty rather than null.
 */
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;

namespace Cross_platform.Shared.Packets;

/// <summary>The first byte of every packet. Input and Ping (and the pong) are binary; every other packet is JSON.</summary>
public enum PacketType : byte
{
    // client to server
    Input = 1,
    /// <summary>
    /// Values after Input are implicit: Ping is 2, Login 3, and so on. Inserting or reordering a
    /// member shifts every value after it, so both ends must be rebuilt together.
    /// </summary>
    Ping,
    Login,
    CreateCharacter,
    SelectCharacter,
    Chat,
    EquipItem,
    UnequipItem,
    UseItem,
    DropItem,
    PickupLoot,
    InteractNpc,
    ShopBuy,
    ShopSell,
    GuildRosterRequest,
    TopRequest,
    QuestAccept,
    QuestTurnIn,
    OpenShop,
    /// <summary>
    /// Trade is 20, the last client value, which leaves 21 to 63 free before the server range
    /// begins.
    /// </summary>
    Trade,

    // server to client
    StcPong = 64,
    /// <summary>
    /// StcKicked is 65, and the server range runs up to StcEntityInfo at 80. It stays within the
    /// byte the enum is based on.
    /// </summary>
    StcKicked,
    StcLoginResult,
    StcCharacterList,
    StcEnterWorld,
    StcChatMessage,
    StcSystemMessage,
    StcInventoryUpdate,
    StcPartyRoster,
    StcInvite,
    StcTradeState,
    StcShopOpen,
    StcNpcDialog,
    StcTopResult,
    StcGuildRoster,
    StcSnapshot,
    StcEntityInfo,
}

// --- client to server ---

public class CtsLoginPacket
{
    /// <summary>
    /// Compared at login with Protocol.Version, which must match exactly.
    /// </summary>
    public int ProtocolVersion { get; set; }
    public string Username { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    /// <summary>A website sign-in ticket; empty for a username and password login.</summary>
    public string Ticket { get; set; } = "";
}

public class CtsCreateCharacterPacket
{
    public string Name { get; set; } = "";
    public VocationId Vocation { get; set; }
    public byte Appearance { get; set; }
}

public class CtsSelectCharacterPacket { public string CharacterId { get; set; } = ""; }
public class CtsChatMessagePacket { public string Text { get; set; } = ""; }
public class CtsEquipItemPacket { public string ItemKey { get; set; } = ""; }
public class CtsUnequipItemPacket { public EquipSlot Slot { get; set; } }
public class CtsUseItemPacket { public string ItemKey { get; set; } = ""; }

public class CtsDropItemPacket
{
    public string ItemKey { get; set; } = "";
    public int Count { get; set; }
}

public class CtsPickupLootPacket { public uint DropId { get; set; } }
public class CtsInteractNpcPacket { public int NpcId { get; set; } }

public class CtsShopBuyPacket
{
    public string ShopId { get; set; } = "";
    public string ItemKey { get; set; } = "";
    public int Count { get; set; }
}

public class CtsShopSellPacket
{
    public string ShopId { get; set; } = "";
    public string ItemKey { get; set; } = "";
    public int Count { get; set; }
}

public class CtsGuildRosterRequestPacket { }
public class CtsTopRequestPacket { }

public class CtsQuestAcceptPacket
{
    public int NpcId { get; set; }
    public string QuestId { get; set; } = "";
}

public class CtsQuestTurnInPacket
{
    public int NpcId { get; set; }
    public string QuestId { get; set; } = "";
}

public class CtsOpenShopPacket { public int NpcId { get; set; } }

public class CtsTradePacket
{
    public TradeAction Action { get; set; }
    public List<TradeItemDto> Items { get; set; } = new();
    public int Gold { get; set; }
}

// --- server to client ---

public class StcKickedPacket { public string Message { get; set; } = ""; }

public class StcLoginResultPacket
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string SessionToken { get; set; } = "";
}

public class StcCharacterListPacket { public List<CharacterSummaryDto> Characters { get; set; } = new(); }

public class StcEnterWorldPacket
{
    public string ZoneId { get; set; } = "";
    public string MapName { get; set; } = "";
    public uint EntityId { get; set; }
    /// <summary>
    /// This is an int, as are StcSnapshotPacket.Tick and the tick in the pong, whereas
    /// InputCmd.Tick is a uint.
    /// </summary>
    public int ServerTick { get; set; }
    public float SpawnX { get; set; }
    public float SpawnY { get; set; }
    public float SpawnZ { get; set; }
    /// <summary>
    /// This property has no initializer, so it is null unless the sender sets it.
    /// </summary>
    public CharacterFullStateDto CharacterState { get; set; }
}

public class StcChatMessagePacket
{
    public ChatChannel Channel { get; set; }
    public string SenderName { get; set; } = "";
    public string Text { get; set; } = "";
}

public class StcSystemMessagePacket { public string Text { get; set; } = ""; }
/// <summary>
/// Carries the whole character state, inventory, equipment and counters included, rather than only
/// what changed.
/// </summary>
public class StcInventoryUpdatePacket { public CharacterFullStateDto State { get; set; } }
public class StcPartyRosterPacket { public List<PartyMemberDto> Members { get; set; } = new(); }

public class StcInvitePacket
{
    public InviteKind Kind { get; set; }
    public string From { get; set; } = "";
    public string GuildName { get; set; } = "";
}

public class StcTradeStatePacket
{
    public bool Open { get; set; }
    public string Partner { get; set; } = "";
    /// <summary>
    /// Unlike the lists, both sides have no initializer and are null unless set, for example when
    /// the trade is not open.
    /// </summary>
    public TradeSideDto Mine { get; set; }
    public TradeSideDto Theirs { get; set; }
    public string Message { get; set; } = "";
}

public class StcShopOpenPacket
{
    public string ShopId { get; set; } = "";
    public string ShopName { get; set; } = "";
    public List<ShopItemDto> Items { get; set; } = new();
}

public class StcNpcDialogPacket
{
    public int NpcId { get; set; }
    public string Name { get; set; } = "";
    public string ArchetypeKey { get; set; } = "";
    public string Greeting { get; set; } = "";
    public bool HasShop { get; set; }
    /// <summary>Quest ids, by where the player stands with each.</summary>
    public List<string> Ready { get; set; } = new();
    public List<string> InProgress { get; set; } = new();
    public List<string> Available { get; set; } = new();
}

public class StcTopResultPacket { public List<TopEntryDto> Entries { get; set; } = new(); }

public class StcGuildRosterPacket
{
    public string GuildName { get; set; } = "";
    public int MaxMembers { get; set; }
    public List<GuildMemberDto> Members { get; set; } = new();
}

/// <summary>What lies within a player's interest radius this tick, and the newest input tick the server has.</summary>
public class StcSnapshotPacket
{
    public int Tick { get; set; }
    public int AckInputTick { get; set; }
    /// <summary>
    /// Entities carry only state that changes from tick to tick. Names, kinds and levels come once
    /// per entity in StcEntityInfoPacket, and EntityInfoSent records per session which ones have
    /// already been sent.
    /// </summary>
    public List<EntityStateDto> Entities { get; set; } = new();
    public List<LootDto> Loot { get; set; } = new();
}

/// <summary>An entity's one-off details, sent the first time a player sees it.</summary>
public class StcEntityInfoPacket
{
    public uint EntityId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Sent as a plain int rather than an enum type, unlike the enum-typed fields in the other
    /// packets.
    /// </summary>
    public int Kind { get; set; }
    public string Archetype { get; set; } = "";
    public int Level { get; set; }
}
