namespace Quavenia.Domain;

/// <summary>One loot table: its class (swarm, standard, elite, ...) and the entries rolled in order.</summary>
public sealed record DropTable
{
    public required string Id { get; init; }
    public required string Class { get; init; }
    public required IReadOnlyList<DropEntry> Entries { get; init; }
}
