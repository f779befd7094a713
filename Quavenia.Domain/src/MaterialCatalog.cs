/*
 * Loads the raw material list from embedded JSON or a given string and validates it on its own,
 * without other catalogs. LoadDefault reads the resource, and Deserialize caps the size, binds
 * strictly and calls Validate. The alchemy and gear crafting catalogs call Find to check the
 * material ids they reference.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Quavenia.Domain;

/// <summary>The raw materials: ores, bars, wood, hide, herbs and the rest, each with its kind and tier.</summary>
public sealed class MaterialCatalog
{
    public const int SupportedSchemaVersion = 1;
    private const int MaximumJsonBytes = 32 * 1024;
    private static readonly Regex IdPattern = new("^[a-z][a-z0-9_]{0,47}$", RegexOptions.Compiled);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 6,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// Validate accepts only these kinds, compared exactly and case-sensitively, so "Ore" is
    /// rejected.
    /// </summary>
    public static readonly IReadOnlyList<string> Kinds =
        ["ore", "bar", "wood", "hide", "herb", "gem", "stone", "fuel"];

    public int SchemaVersion { get; init; }
    public int ContentVersion { get; init; }
    public required IReadOnlyList<MaterialDefinition> Materials { get; init; }

    /// <summary>
    /// Unlike the other loaders, this one takes no other catalog, so it can run first.
    /// </summary>
    public static MaterialCatalog LoadDefault()
    {
        using var stream = typeof(MaterialCatalog).Assembly.GetManifestResourceStream("Quavenia.Domain.materials.v1.json")
            ?? throw new InvalidOperationException("Embedded materials.v1.json is missing.");
        using var reader = new StreamReader(stream);
        return Deserialize(reader.ReadToEnd());
    }

    public static MaterialCatalog Deserialize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        if (Encoding.UTF8.GetByteCount(json) > MaximumJsonBytes) throw new JsonException("Material content is too large.");
        var catalog = JsonSerializer.Deserialize<MaterialCatalog>(json, JsonOptions) ?? throw new JsonException("Material content cannot be null.");
        return catalog.Validate();
    }

    /// <summary>
    /// This is a linear scan returning the first match, or null when the id is unknown. Because ids
    /// are unique after validation, at most one material can match.
    /// </summary>
    public MaterialDefinition? Find(string id) => Materials.FirstOrDefault(m => m.Id == id);

    public MaterialCatalog Validate()
    {
        if (SchemaVersion != SupportedSchemaVersion) throw new JsonException($"Unsupported material schema {SchemaVersion}.");
        if (ContentVersion < 1) throw new JsonException("Material content version must be positive.");
        // Between 1 and 200 materials are allowed, and no id may repeat.
        if (Materials is null or { Count: < 1 or > 200 } || Materials.Select(m => m.Id).Distinct().Count() != Materials.Count)
            throw new JsonException("Materials are empty, too many or repeat an id.");
        foreach (var material in Materials)
        {
            // A material needs a matching id and a non-blank name. Its tier must be 0 to
            // ItemCatalog.MaximumTier inclusive.
            if (!IdPattern.IsMatch(material.Id ?? "") || string.IsNullOrWhiteSpace(material.Name)
                || !Kinds.Contains(material.Kind) || material.Tier is < 0 or > ItemCatalog.MaximumTier)
                throw new JsonException($"Material '{material.Id}' is invalid.");
        }
        return this;
    }
}
