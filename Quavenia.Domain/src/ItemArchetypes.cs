/*
 * Declares immutable item definition records for rarities, weapon and tool archetypes, armour
 * parts and set bonuses, holding data only, with one computed flag.
 */
using System.Text.Json.Serialization;

namespace Quavenia.Domain;

/// <summary>
/// Id, Name, Kind and BindPolicy must be set when the record is created; omitted ints default to
/// zero and GradeName to an empty string.
/// </summary>
public sealed record RarityDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public int Order { get; init; }
    public string GradeName { get; init; } = "";
    public int MultiplierPermille { get; init; }
    public int BandMinPermille { get; init; }
    public int BandMaxPermille { get; init; }
    public int RequirementBonus { get; init; }
    public int Modifiers { get; init; }
    public required string BindPolicy { get; init; }

    /// <summary>
    /// Compares Kind with "relic" exactly and case-sensitively; JsonIgnore keeps this derived flag
    /// out of JSON in both directions.
    /// </summary>
    [JsonIgnore] public bool IsRelic => Kind == "relic";
}

public sealed record WeaponArchetype
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Family { get; init; }
    public required string Discipline { get; init; }
    public required string Slot { get; init; }
    public bool TwoHanded { get; init; }
    public required string Stat { get; init; }
    public required string Baseline { get; init; }
    public int Permille { get; init; }
    /// <summary>
    /// Required only means it must be assigned; the dictionary itself stays mutable after
    /// construction.
    /// </summary>
    public required Dictionary<string, int> Flat { get; init; }
    public bool Stackable { get; init; }
}

public sealed record ToolArchetype(string Id, string Name, string Stat, string Baseline, int Permille);

public sealed record ArmourPart(string Id, string Name, string Slot, int Permille);

public sealed record SetBonusDefinition(string Stat, int Value);
