namespace Quavenia.Simulation.Realms;

/// <summary>
/// A single twister hazard: its id, horizontal position in milli-cells
/// (<see cref="XMilli"/>), travel <see cref="Direction"/>, age in ticks and
/// whether it is still forming.
/// </summary>
public sealed record Twister(
    int Id,
    long XMilli,
    int Direction,
    int TicksAlive,
    bool Forming);

/// <summary>
/// Render-friendly view of a single twister, as carried in a
/// <see cref="HazardSnapshot"/>. <see cref="Forming"/> is true while
/// the twister is still forming.
/// </summary>
public sealed record TwisterView(
    int Id,
    long XMilli,
    bool Forming);

/// <summary>
/// Snapshot of the hazard state at a given tick. <see cref="PoolBounds"/>
/// holds the pool's bounds in milli-coords; <see cref="Twisters"/> lists the
/// twisters currently active.
/// </summary>
public sealed record HazardSnapshot(
    string Twist,
    long Tick,
    byte Phase,
    int TicksLeft,
    long SurfaceYMilli,
    long[] PoolBounds,
    TwisterView[] Twisters);
