/*
 * Immutable records describing a boss for display: its identity, state and timing, attack
 * geometry, rain points, health and presentation settings.
 */
namespace Quavenia.Protocol;

/// <summary>
/// Shape and MusicCue are the only members annotated as nullable; the other strings are declared
/// non-null.
/// </summary>
public sealed record BossView(
    string TargetId,
    string BossId,
    string Name,
    string Kind,
    string State,
    string Phase,
    string Attack,
    string? Shape,
    long StateTick,
    int TelegraphTicks,
    int ActiveTicks,
    int AimX,
    int AimY,
    int Facing,
    int Radius,
    int Band,
    int Reach,
    int HalfHeight,
    int Height,
    int SafeAbove,
    System.Collections.Generic.IReadOnlyList<Quavenia.Protocol.BossPoint> RainPoints,
    int HealthPercent,
    string Sky,
    int CameraZoomPercent,
    int SectionCount,
    string? MusicCue,
    string Target);

/// <summary>
/// Value equality applies, so points with equal X and Y compare equal.
/// </summary>
public sealed record BossPoint(int X, int Y);
