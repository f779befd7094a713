/*
 * Describes one ability with string-typed discipline and resource fields and named integer
 * parameters; unserialized accessors parse those strings to enums, and Param demands a key that is
 * present.
 */
using System.Text.Json.Serialization;

namespace Quavenia.Domain;

public sealed record AbilityDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Discipline { get; init; }
    public int UnlockLevel { get; init; }
    public required string Kind { get; init; }
    public required string Resource { get; init; }
    public int Cost { get; init; }
    public int CooldownTicks { get; init; }
    public int RangePixels { get; init; }
    public required Dictionary<string, int> Params { get; init; }

    /// <summary>
    /// Parsed case-insensitively on each access; text matching no member throws.
    /// </summary>
    [JsonIgnore]
    public Discipline DisciplineValue => Enum.Parse<Discipline>(Discipline, true);

    [JsonIgnore]
    public AbilityResource ResourceValue => Enum.Parse<AbilityResource>(Resource, true);

    public int Param(string name)
    {
        // A missing name throws, naming the ability, rather than yielding zero.
        if (!Params.TryGetValue(name, out int value))
            throw new KeyNotFoundException(Id + " has no parameter '" + name + "'.");
        return value;
    }
}
