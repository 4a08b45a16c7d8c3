namespace Cross_platform.Sim.Core;

public enum SimEventType { Kill, QuestProgress, AbilityCast, Damage }

/// <summary>Something that happened in the last step. A is the actor (killer, caster), B the other side (victim, target).</summary>
public struct SimEvent
{
    public SimEventType Type;
    public uint A;
    public uint B;
    /// <summary>The ability cast; 0 is the basic attack or none.</summary>
    public int Ability;
    public float Amount;
}

public enum ItemError { None, LevelTooLow, BagFull, Missing, NotConsumable, OnCooldown, NoEquipSlot, NotYourLoot, NotEnoughGold }

public enum QuestError { None, Unknown, AlreadyActive, AlreadyCompleted, Prereq, Level, NotActive, Incomplete }

public enum CraftError { None, Unknown, Level, Missing, BagFull }

public enum PassiveError { None, NoPoints, BadAmount }

/// <summary>One side of a trade: the items and gold it gives.</summary>
public sealed record TradeOffer(List<(ushort Item, int Count)> Items, int Gold);
