/*
 * Immutable records carrying results of discipline grants, contribution scores and drop-gate
 * criteria, with no behaviour beyond construction.
 */
namespace Quavenia.Domain;

public sealed record DisciplineGrantResult(
        bool Accepted,
        string RejectionCode,
        bool IsReplay,
        long Effective,
        bool Softened,
        IReadOnlyList<(Discipline Discipline, long Delta)> Spillover,
        DisciplineSnapshot Snapshot)
{
    /// <summary>
    /// Check Accepted before reading Snapshot: this rejection path stores null there despite the
    /// non-nullable type, with zero Effective and empty Spillover.
    /// </summary>
    public static DisciplineGrantResult Reject(string code)
        => new(false, code, false, 0, false, Array.Empty<(Discipline, long)>(), null!);
}

public sealed record ContributionScore(
    Guid CharacterId,
    int ScorePermille,
    int MultiplierPermille,
    IReadOnlyList<string> BestPaths);

public sealed record DropGates
{
    /// <summary>
    /// Each list defaults to an empty array rather than null, so readers can enumerate without null
    /// checks.
    /// </summary>
    public IReadOnlyList<int> Tiers { get; init; } = Array.Empty<int>();
    public IReadOnlyList<string> Realms { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Conditions { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RareBiomes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Modifiers { get; init; } = Array.Empty<string>();
    public bool FirstClear { get; init; }
}
