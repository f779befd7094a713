using System.Text.Json.Serialization;

namespace Quavenia.Domain;

/// <summary>
/// One modifier of a relic, rolled on a ladder from <see cref="Min"/> to <see cref="Max"/> in
/// steps of <see cref="Step"/>.
/// </summary>
public sealed record ModifierDefinition(string Id, int Min, int Max, int Step)
{
    /// <summary>Number of discrete values on the ladder.</summary>
    [JsonIgnore]
    public int Steps => (Max - Min) / Step + 1;
}

/// <summary>
/// Each modifier's Steps uses integer division: Min 10, Max 30, Step 5 gives 5 values, and Max 32
/// also gives 5 because the partial step is dropped. Step must be non-zero.
/// </summary>
public sealed record RelicDefinition(
    string Id,
    string Name,
    string BaseItem,
    string Rarity,
    int BaseMultiplierPermille,
    IReadOnlyList<ModifierDefinition> Modifiers);

/// <summary>
/// One realised roll of a relic: every modifier value on the ladder. Plain serialisable data.
/// </summary>
public sealed record RelicRoll(
    string RelicId,
    int RollVersion,
    IReadOnlyDictionary<string, int> Values,
    bool Perfect,
    bool NearTop)
{
    /// <summary>Quality against its ladders, in permille.</summary>
    public int Quality(RelicDefinition definition) => RelicRules.QualityPermille(definition, Values);
}
