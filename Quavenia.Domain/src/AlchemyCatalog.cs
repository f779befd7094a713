/*
 * Loads the alchemy recipes from embedded JSON or a given string and checks them against the item
 * and material catalogs before they are used. LoadDefault reads the embedded resource and passes
 * the text to Deserialize. Deserialize caps the size, binds the JSON with strict options and calls
 * Validate. Validate returns the same instance, so it can end that chain. RecipeOf then scans the
 * recipes for a consumable id.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quavenia.Domain;

/// <summary>What the alchemist brews at a workbench: one recipe per consumable, made from materials.</summary>
public sealed class AlchemyCatalog
{
    public const int SupportedSchemaVersion = 1;
    /// <summary>
    /// The cap counts UTF-8 bytes, not characters, so 20,000 two-byte characters (40,000 bytes) are
    /// rejected.
    /// </summary>
    private const int MaximumJsonBytes = 32 * 1024;
    /// <summary>
    /// Disallowing unmapped members makes a misspelt or extra JSON property fail instead of being
    /// silently dropped.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 6,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    public int SchemaVersion { get; init; }
    public int ContentVersion { get; init; }
    public required IReadOnlyList<AlchemyRecipe> Recipes { get; init; }

    public static AlchemyCatalog LoadDefault(ItemCatalog? items = null, MaterialCatalog? materials = null)
    {
        using var stream = typeof(AlchemyCatalog).Assembly.GetManifestResourceStream("Quavenia.Domain.alchemy.v1.json")
            ?? throw new InvalidOperationException("Embedded alchemy.v1.json is missing.");
        using var reader = new StreamReader(stream);
        // Any catalog not passed in is loaded again from its own embedded default on each call.
        return Deserialize(reader.ReadToEnd(), items ?? ItemCatalog.LoadDefault(), materials ?? MaterialCatalog.LoadDefault());
    }

    public static AlchemyCatalog Deserialize(string json, ItemCatalog items, MaterialCatalog materials)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The size is checked before parsing, so oversized input is never deserialized.
        if (Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes) throw new JsonException("Alchemy content is too large.");
        var catalog = JsonSerializer.Deserialize<AlchemyCatalog>(json, JsonOptions) ?? throw new JsonException("Alchemy content cannot be null.");
        return catalog.Validate(items, materials);
    }

    /// <summary>The recipe that brews a consumable, or null.</summary>
    public AlchemyRecipe? RecipeOf(string consumable) => Recipes.FirstOrDefault(r => r.Consumable == consumable);

    public AlchemyCatalog Validate(ItemCatalog items, MaterialCatalog materials)
    {
        if (SchemaVersion != SupportedSchemaVersion) throw new JsonException($"Unsupported alchemy schema {SchemaVersion}.");
        if (ContentVersion < 1) throw new JsonException("Alchemy content version must be positive.");
        // Comparing the distinct count with the full count catches a repeated consumable, so
        // RecipeOf can never have two matches.
        if (Recipes is null or { Count: < 1 or > 60 } || Recipes.Select(r => r.Consumable).Distinct().Count() != Recipes.Count)
            throw new JsonException("Alchemy recipes are empty, too many or repeat a consumable.");
        foreach (var recipe in Recipes)
        {
            // The Anchor Scroll is found in chests only, so nothing brews it.
            if (items.Consumables.FirstOrDefault(c => c.Id == recipe.Consumable) is not { ChestOnly: false })
                throw new JsonException($"'{recipe.Consumable}' is not a consumable that can be brewed.");
            // Yield must be at least 1, so a valid recipe always produces something; experience
            // may be 0.
            if (recipe.Level is < 1 or > 100 || recipe.Yield is < 1 or > 99 || recipe.Xp is < 0 or > 10_000)
                throw new JsonException($"'{recipe.Consumable}': level, yield or experience is out of range.");
            // Each ingredient key must resolve through MaterialCatalog.Find, and each count must
            // be 1 to 99, across 1 to 8 ingredients.
            if (recipe.Ingredients is null or { Count: < 1 or > 8 }
                || recipe.Ingredients.Any(i => materials.Find(i.Key) is null || i.Value is < 1 or > 99))
                throw new JsonException($"'{recipe.Consumable}': ingredients must be known materials, 1 to 99 each.");
        }
        return this;
    }
}
