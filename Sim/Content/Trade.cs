namespace Cross_platform.Sim.Content;

/// <summary>Ingredients turned into a result.</summary>
public sealed class Recipe
{
    public string Id { get; init; } = "";
    public List<(ushort ItemId, int Count)> Ingredients { get; init; } = new();
    public int RequiredLevel { get; init; } = 1;
    public ushort ResultItemId { get; init; }
    public int ResultCount { get; init; } = 1;
}

/// <summary>Every recipe.</summary>
public static class Recipes
{
    static readonly Recipe[] _all =
    {
        new() { Id = "pelt_cap", Ingredients = { (Items.Get("wolf_pelt").Id, 3) }, ResultItemId = Items.Get("pelt_cap").Id },
    };

    public static IReadOnlyList<Recipe> All => _all;

    /// <summary>Null when unknown.</summary>
    public static Recipe Get(string id)
        => id == null ? null : Array.Find(_all, r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
}

/// <summary>What a vendor sells.</summary>
public sealed class ShopDef
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public ushort[] ItemIds { get; init; } = Array.Empty<ushort>();
}

/// <summary>Every shop, and its prices.</summary>
public static class Shops
{
    static readonly ShopDef[] _all =
    {
        new() { Id = "general_store", Name = "Greta's Goods", ItemIds = Ids("health_potion", "mana_potion", "leather_vest", "traveler_leggings", "oak_staff") },
    };

    static ushort[] Ids(params string[] keys) => keys.Select(k => Items.Get(k).Id).ToArray();

    /// <summary>Null for "" or an unknown id.</summary>
    public static ShopDef Get(string id)
        => string.IsNullOrEmpty(id) ? null : Array.Find(_all, s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));

    public static int BuyPrice(ShopDef shop, ItemDef item) => item.Price;

    /// <summary>Any shop buys any item back for a quarter of its price, at least 1.</summary>
    public static int SellPrice(ItemDef item) => Math.Max(1, item.Price / 4);
}
