namespace Cross_platform.Sim.Content;

public enum ObjectiveKind { Kill, Talk }

/// <summary>One thing a quest asks: kill <see cref="Count"/> of an archetype, or talk to an NPC.</summary>
public sealed class QuestObjective
{
    public ObjectiveKind Kind { get; init; }
    /// <summary>Archetype key of the monster to kill or the NPC to talk to.</summary>
    public string Target { get; init; } = "";
    public int Count { get; init; } = 1;

    public string Describe()
    {
        var name = Archetypes.Get(Target)?.Name ?? Target;
        return Kind == ObjectiveKind.Kill ? "Slay " + name : "Speak with " + name;
    }
}

/// <summary>A quest, who gives it, what it asks and what it pays.</summary>
public sealed class QuestDef
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public QuestObjective[] Objectives { get; init; } = Array.Empty<QuestObjective>();
    public int RequiredLevel { get; init; } = 1;
    /// <summary>A quest that must be completed first; "" for none.</summary>
    public string RequiresQuestId { get; init; } = "";
    /// <summary>Archetype key of the NPC who offers it and takes it back.</summary>
    public string GiverNpcKey { get; init; } = "";
    public int RewardXp { get; init; }
    public int RewardGold { get; init; }
    /// <summary>Item key, "" for none.</summary>
    public string RewardItem { get; init; } = "";
    public int RewardItemCount { get; init; } = 1;
}

/// <summary>Every quest.</summary>
public static class Quests
{
    static readonly QuestDef[] _all =
    {
        new() { Id = "wolf_cull", Name = "Wolves at the Door", GiverNpcKey = "elder_maren",
                Description = "Thin out the forest wolves around the village.",
                Objectives = new[] { new QuestObjective { Kind = ObjectiveKind.Kill, Target = "forest_wolf", Count = 3 } },
                RewardXp = 100, RewardGold = 25, RewardItem = "health_potion", RewardItemCount = 3 },
        new() { Id = "meet_greta", Name = "Supplies for the Road", GiverNpcKey = "elder_maren", RequiresQuestId = "wolf_cull",
                Description = "Greta the Merchant has something put aside for you.",
                Objectives = new[] { new QuestObjective { Kind = ObjectiveKind.Talk, Target = "merchant_greta" } },
                RewardXp = 50, RewardGold = 40 },
    };

    public static IReadOnlyList<QuestDef> All => _all;

    /// <summary>Null when unknown.</summary>
    public static QuestDef Get(string id)
        => id == null ? null : Array.Find(_all, q => string.Equals(q.Id, id, StringComparison.OrdinalIgnoreCase));

    public static IEnumerable<QuestDef> OfferedBy(string npcKey)
        => _all.Where(q => string.Equals(q.GiverNpcKey, npcKey, StringComparison.OrdinalIgnoreCase));
}
