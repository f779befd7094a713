namespace Quavenia.Domain;

/// <summary>
/// One line of a loot table. The chance is in parts per million; a weighted entry scales with the
/// contribution multiplier, and only gold may scale its amount.
/// </summary>
public sealed record DropEntry
{
    public required string Id { get; init; }
    public required string Kind { get; init; }
    public required string Definition { get; init; }
    public required string Rarity { get; init; }
    public int ChancePpm { get; init; }
    public int Min { get; init; }
    public int Max { get; init; }
    public bool Weighted { get; init; }
    public bool ScaleAmount { get; init; }
    public required DropGates Gates { get; init; }
}
