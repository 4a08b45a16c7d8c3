namespace Cross_platform.Shared.Enums;

/// <summary>A character's class; <see cref="None"/> is what an unset client field reads as.</summary>
public enum VocationId { None, Mage }

/// <summary>Where a connection is in its life: signed out, in the character lobby, or playing.</summary>
public enum SessionState { Connected, Lobby, InWorld }

public enum ChatChannel { Global, World, System, Party, Guild, Whisper }

/// <summary>What an <c>StcInvitePacket</c> asks the player to join.</summary>
public enum InviteKind { Party, Guild, Trade }

public enum TradeAction { Offer, Lock, Unlock, Confirm, Cancel }

public enum ItemKind { Equipment, Consumable, Material }

/// <summary>Equipment slots; the value indexes <c>CharacterFullStateDto.EquippedItems</c>, weapon first.</summary>
public enum EquipSlot { Weapon, Head, Chest, Legs }

public enum ItemRarity { Common, Uncommon, Rare, Epic }

public enum Element { None, Fire, Frost, Arcane }

/// <summary>Where unspent passive points go; the value indexes the allocation array.</summary>
public enum PassiveStat { Vitality, Wisdom, Might, Fortitude }
