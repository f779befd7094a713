namespace Quavenia.Simulation.Group;

/// <summary>
/// A wind-up that already knows where it lands. The watcher sees the same zone
/// the verdict is measured against.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Attack"/> is carried by name, not because resolution needs it —
/// the shape is fully formed — but so a consumer can always present where the
/// hit comes from.
/// </para>
/// <para>
/// <see cref="StartTick"/> marks the start of the wind-up;
/// <see cref="ActiveStartTick"/> and <see cref="ActiveEndTick"/> bound the
/// window in which the shape can hit.
/// </para>
/// </remarks>
public sealed record Telegraph(
    string SourceId,
    string Attack,
    HazardShape Shape,
    long StartTick,
    long ActiveStartTick,
    long ActiveEndTick,
    string TargetId);
