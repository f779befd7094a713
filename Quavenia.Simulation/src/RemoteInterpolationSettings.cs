namespace Quavenia.Simulation;

/// <summary>
/// Immutable tick-buffered remote interpolation/extrapolation limits.
/// Times and intervals are integer simulation ticks; no floating-point values
/// or wall-clock durations enter snapshot authority.
/// </summary>
public sealed record RemoteInterpolationSettings
{
    public int SimulationHz { get; init; } = 30;
    public int InterpolationDelayTicks { get; init; } = 3;
    public int MaximumExtrapolationTicks { get; init; } = 2;
    public int MaximumInterpolationGapTicks { get; init; } = 4;
    public int MaximumSnapshotAgeTicks { get; init; } = 12;
    public int MaximumSnapshotsPerActor { get; init; } = 8;

    public RemoteInterpolationSettings Validate()
    {
        // The age limit is bounded below by the delay, not a fixed floor, so raising
        // InterpolationDelayTicks past MaximumSnapshotAgeTicks fails; defaults pass with 12 >= 3.
        bool invalid = SimulationHz is < 10 or > 120
            || InterpolationDelayTicks is < 1 or > 60
            || MaximumExtrapolationTicks is < 0 or > 30
            || MaximumInterpolationGapTicks is < 1 or > 120
            || MaximumSnapshotAgeTicks < InterpolationDelayTicks || MaximumSnapshotAgeTicks > 600
            || MaximumSnapshotsPerActor is < 2 or > 128;
        // Returns this same instance on success, allowing chained use; any one out-of-range field
        // throws.
        return invalid ? throw new ArgumentException("Remote interpolation settings are outside their supported ranges.", nameof(RemoteInterpolationSettings)) : this;
    }
}

/// <summary>Outcome of submitting one authoritative snapshot to buffered remote-actor state.</summary>
/// <param name="Accepted">Whether the snapshot was admitted to the bounded per-actor buffers.</param>
/// <param name="RejectionCode">Stable fail-closed reason when not accepted.</param>
/// <param name="RemovedActorIds">Actors that had retained snapshots but were omitted by this complete authoritative view.</param>
public sealed record RemoteSnapshotAcceptance(bool Accepted, string RejectionCode, IReadOnlyList<string> RemovedActorIds)
{
    /// <summary>
    /// Rejections carry an empty, non-null RemovedActorIds list.
    /// </summary>
    public static RemoteSnapshotAcceptance Reject(string reason) => new(false, reason, Array.Empty<string>());
}
