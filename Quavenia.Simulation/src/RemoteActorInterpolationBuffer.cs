/*
 * Keeps a per-actor history of server movement snapshots and turns it into render states at a
 * fractional server tick. AddSnapshot accepts only strictly newer ticks, removes actors that the
 * snapshot no longer lists, appends each listed actor's state and trims each history by age and
 * count. Sample clamps the requested tick to the retained window, then returns an exact snapshot,
 * a linear blend of the two snapshots around it, or a velocity-based extrapolation. Clear resets
 * the history and the latest tick together, so the next snapshot with any nonnegative tick is
 * accepted.
 */
using Quavenia.Protocol;

namespace Quavenia.Simulation;

public sealed class RemoteActorInterpolationBuffer
{
    private readonly RemoteInterpolationSettings _settings;

    /// <summary>
    /// Each actor's list stays in strictly ascending tick order because entries are only appended
    /// after the stale check in AddSnapshot.
    /// </summary>
    private readonly Dictionary<string, List<TimedActorState>> _history =
        new(StringComparer.Ordinal);

    /// <summary>
    /// -1 marks an empty buffer: Sample returns null while it holds, and any snapshot tick of zero
    /// or more passes the stale check.
    /// </summary>
    private long _latestServerTick = -1;

    public RemoteActorInterpolationBuffer(RemoteInterpolationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings.Validate();
    }

    public long LatestServerTick => _latestServerTick;

    public int ActorCount => _history.Count;

    public int InterpolationDelayTicks => _settings.InterpolationDelayTicks;

    public int MaximumExtrapolationTicks => _settings.MaximumExtrapolationTicks;

    public int MaximumSnapshotAgeTicks => _settings.MaximumSnapshotAgeTicks;

    /// <summary>
    /// Returns a sorted copy, so the order is deterministic and callers cannot change the
    /// dictionary through it.
    /// </summary>
    public IReadOnlyList<string> ActorIds => [.. _history.Keys.Order(StringComparer.Ordinal)];

    public RemoteSnapshotAcceptance AddSnapshot(WorldMovementSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Equal ticks are rejected as well as older ones, which keeps each actor's list strictly
        // ascending for Sample's search.
        if (snapshot.ServerTick <= _latestServerTick)
            return RemoteSnapshotAcceptance.Reject("snapshot_stale");

        var currentActorIds = snapshot.Actors.Select(actor => actor.ActorId)
            .ToHashSet(StringComparer.Ordinal);
        // The snapshot is treated as the full actor set: any tracked actor missing from it loses
        // its history, and the removed IDs are reported in sorted order.
        var removedActorIds = _history.Keys
            .Where(actorId => !currentActorIds.Contains(actorId))
            .Order(StringComparer.Ordinal)
            .ToArray();
        foreach (var actorId in removedActorIds) _history.Remove(actorId);

        foreach (var actor in snapshot.Actors)
        {
            if (!_history.TryGetValue(actor.ActorId, out var actorHistory))
            {
                actorHistory = [];
                _history.Add(actor.ActorId, actorHistory);
            }

            actorHistory.Add(new TimedActorState(
                snapshot.ServerTick,
                actor.PositionXMicroPixels,
                actor.PositionYMicroPixels,
                actor.VelocityXMicroPixelsPerSecond,
                actor.VelocityYMicroPixelsPerSecond,
                actor.IsGrounded));

            // Age trimming stops one short of the end, so the newest entry always survives. With a
            // maximum age of 30 at tick 100 the cutoff is 70, and entries at 60 and 65 are
            // dropped.
            var oldestUsefulTick = snapshot.ServerTick - _settings.MaximumSnapshotAgeTicks;
            var firstUsefulIndex = 0;
            while (firstUsefulIndex < actorHistory.Count - 1 &&
                   actorHistory[firstUsefulIndex].ServerTick < oldestUsefulTick) firstUsefulIndex++;

            if (firstUsefulIndex > 0) actorHistory.RemoveRange(0, firstUsefulIndex);

            // The count cap is applied after age trimming and removes the oldest entries first.
            var excessSnapshots = actorHistory.Count - _settings.MaximumSnapshotsPerActor;
            if (excessSnapshots > 0) actorHistory.RemoveRange(0, excessSnapshots);
        }

        // The latest tick advances only after every actor has been updated, and Sample uses it for
        // its window bounds.
        _latestServerTick = snapshot.ServerTick;
        return new RemoteSnapshotAcceptance(true, null, removedActorIds);
    }

    public RemoteActorRenderState? Sample(
        string actorId,
        double renderServerTick)
    {
        if (string.IsNullOrWhiteSpace(actorId))
            throw new ArgumentException(
                "Actor ID is required.",
                nameof(actorId));
        if (!double.IsFinite(renderServerTick))
            throw new ArgumentOutOfRangeException(nameof(renderServerTick));

        if (_latestServerTick < 0 ||
            !_history.TryGetValue(actorId, out var actorHistory) ||
            actorHistory.Count == 0) return null;

        // The window runs from the later of the first stored tick and the age cutoff to the latest
        // tick plus the extrapolation allowance. With latest 100, age 30 and extrapolation 5, a
        // request for 120 is clamped to 105.
        var oldestTick = Math.Max(
            actorHistory[0].ServerTick,
            _latestServerTick - _settings.MaximumSnapshotAgeTicks);
        var newestTick = _latestServerTick +
                         _settings.MaximumExtrapolationTicks;
        var sampleTick =
            Math.Clamp(renderServerTick, oldestTick, newestTick);

        // Nothing is extrapolated backwards: a tick at or before the oldest entry returns that
        // entry as it stands.
        if (sampleTick <= actorHistory[0].ServerTick)
            return FromSnapshot(actorId, actorHistory[0], sampleTick);

        // The loop finds the first entry at or after the sample tick and pairs it with the entry
        // just before it.
        for (var index = 1; index < actorHistory.Count; index++)
        {
            var next = actorHistory[index];
            if (sampleTick > next.ServerTick) continue;
            var previous = actorHistory[index - 1];
            if (sampleTick == next.ServerTick)
                return FromSnapshot(actorId, next, sampleTick);

            var gap = next.ServerTick - previous.ServerTick;
            // Snapshots that are too far apart are not blended. The earlier one is projected
            // forward instead, within the extrapolation limit.
            if (gap > _settings.MaximumInterpolationGapTicks)
                return Extrapolate(actorId, previous, sampleTick);

            // With the earlier entry at 10, the later one at 14 and a sample of 11, the fraction
            // is 0.25, so an X position of 1000 blending to 2000 gives 1250.
            var fraction = (sampleTick - previous.ServerTick) / gap;
            return new RemoteActorRenderState(
                actorId,
                previous.ServerTick,
                next.ServerTick,
                sampleTick,
                Lerp(
                    previous.PositionXMicroPixels,
                    next.PositionXMicroPixels,
                    fraction),
                Lerp(
                    previous.PositionYMicroPixels,
                    next.PositionYMicroPixels,
                    fraction),
                Lerp(
                    previous.VelocityXMicroPixelsPerSecond,
                    next.VelocityXMicroPixelsPerSecond,
                    fraction),
                Lerp(
                    previous.VelocityYMicroPixelsPerSecond,
                    next.VelocityYMicroPixelsPerSecond,
                    fraction),
                fraction >= 0.5
                    ? next.IsGrounded
                    : previous.IsGrounded,
                IsInterpolated: true,
                IsExtrapolated: false);
        }

        // The sample tick lies past the newest entry, so the state is projected from it.
        var latest = actorHistory[^1];
        return Extrapolate(actorId, latest, sampleTick);
    }

    public void Clear()
    {
        _history.Clear();
        _latestServerTick = -1;
    }

    private RemoteActorRenderState Extrapolate(
        string actorId,
        TimedActorState source,
        double renderTick)
    {
        // Elapsed ticks are clamped to between 0 and the limit, and velocity is converted to a
        // per-tick step. At 6000 per second over 2 ticks at 60 Hz, the position moves by 200.
        var ticks = Math.Clamp(
            renderTick - source.ServerTick,
            0,
            _settings.MaximumExtrapolationTicks);
        return new RemoteActorRenderState(
            actorId,
            source.ServerTick,
            null,
            source.ServerTick + ticks,
            source.PositionXMicroPixels +
            source.VelocityXMicroPixelsPerSecond * ticks / _settings.SimulationHz,
            source.PositionYMicroPixels +
            source.VelocityYMicroPixelsPerSecond * ticks / _settings.SimulationHz,
            source.VelocityXMicroPixelsPerSecond,
            source.VelocityYMicroPixelsPerSecond,
            source.IsGrounded,
            IsInterpolated: false,
            IsExtrapolated: ticks > 0);
    }

    /// <summary>
    /// The reported render tick is the snapshot's own tick, not the requested one.
    /// </summary>
    private static RemoteActorRenderState FromSnapshot(
        string actorId,
        TimedActorState snapshot,
        double renderTick)
    {
        return new RemoteActorRenderState(
            actorId,
            snapshot.ServerTick,
            null,
            snapshot.ServerTick,
            snapshot.PositionXMicroPixels,
            snapshot.PositionYMicroPixels,
            snapshot.VelocityXMicroPixelsPerSecond,
            snapshot.VelocityYMicroPixelsPerSecond,
            snapshot.IsGrounded,
            IsInterpolated: false,
            IsExtrapolated: false);
    }

    private static double Lerp(
        double start,
        double end,
        double fraction) =>
        start + (end - start) * fraction;

    /// <summary>
    /// Holds the movement fields of one actor as they stood at one server tick.
    /// </summary>
    private readonly record struct TimedActorState(
        long ServerTick,
        long PositionXMicroPixels,
        long PositionYMicroPixels,
        long VelocityXMicroPixelsPerSecond,
        long VelocityYMicroPixelsPerSecond,
        bool IsGrounded);
}
