using System.Text.Json;

namespace Quavenia.Inventory;

/// <summary>
/// The workshop's content: what each station makes from what, the profiles a blade can be made in, the components that
/// change a profile, the durable items and the XP each blacksmith level needs.
/// </summary>
public sealed class CraftingContent
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public required IReadOnlyList<WorkshopRecipe> Recipes { get; init; }
    public required IReadOnlyList<ComponentDefinition> Components { get; init; }
    public required IReadOnlyList<ProfileDefinition> Profiles { get; init; }
    public required IReadOnlyList<WorkshopItemDefinition> Items { get; init; }
    /// <summary>The XP at which each level starts, from level 1 at 0 XP upward.</summary>
    public required IReadOnlyList<int> LevelXp { get; init; }

    public static CraftingContent LoadDefault()
    {
        using var stream = typeof(CraftingContent).Assembly.GetManifestResourceStream("Quavenia.Inventory.crafting.v1.json")
            ?? throw new InvalidOperationException("Embedded crafting.v1.json is missing.");
        return JsonSerializer.Deserialize<CraftingContent>(stream, JsonOptions) ?? throw new JsonException("Crafting content cannot be null.");
    }

    /// <summary>The level reached with <paramref name="xp"/>: how many level thresholds it meets, at least 1.</summary>
    public int Level(int xp) => Math.Max(1, LevelXp.Count(threshold => xp >= threshold));
}

/// <summary>One workshop recipe: its output and count, the station that makes it, what it takes, the profiles and
/// components it can be made with, and the blacksmith XP it needs.</summary>
public sealed record WorkshopRecipe(string Id, string Output, int Quantity, string Station, IReadOnlyDictionary<string, int> Ingredients,
    string[] Profiles, string[] Components, int MinimumXp);

/// <summary>How a blade is made: its base damage, speed (1000 is the reference speed) and stagger.</summary>
public sealed record ProfileDefinition(string Id, int Damage, int SpeedMilli, int Stagger);

/// <summary>An extra part a recipe takes (one <see cref="Item"/>) that adds to the profiles it suits.</summary>
public sealed record ComponentDefinition(string Id, string Item, string[] Profiles, int Damage, int SpeedMilli, int Stagger);

/// <summary>A durable item the workshop makes, with its durability when new.</summary>
public sealed record WorkshopItemDefinition(string Id, int MaximumDurability);
