namespace Quavenia.Simulation;

/// <summary>
/// Records the exact source history and timing used for one remote actor's client-side render
/// state. The explicit <see cref="RenderServerTick"/> makes the sampling time testable without
/// exposing mutable interpolation buffers or retaining worker-local state.
/// </summary>
/// <param name="ActorId">The stable identifier of the rendered remote player.</param>
/// <param name="SourceServerTick">The lower bounding actor-state sample.</param>
/// <param name="UpperSourceServerTick">The higher bounding actor-state sample, when interpolated.</param>
/// <param name="RenderServerTick">The explicit monotonic sampling moment.</param>
/// <param name="PositionXMicroPixels">The smoothed player anchor X position.</param>
/// <param name="PositionYMicroPixels">The smoothed player anchor Y position.</param>
/// <param name="VelocityXMicroPixelsPerSecond">The smoothed signed horizontal velocity.</param>
/// <param name="VelocityYMicroPixelsPerSecond">The smoothed signed vertical velocity.</param>
/// <param name="IsGrounded">Whether the latest server support context grounded the body.</param>
/// <param name="IsInterpolated">Whether the state blends two authoritative samples.</param>
/// <param name="IsExtrapolated">Whether the state uses bounded prediction beyond newest history.</param>
public sealed record RemoteActorRenderState(
    string ActorId,
    long SourceServerTick,
    long? UpperSourceServerTick,
    double RenderServerTick,
    double PositionXMicroPixels,
    double PositionYMicroPixels,
    double VelocityXMicroPixelsPerSecond,
    double VelocityYMicroPixelsPerSecond,
    bool IsGrounded,
    bool IsInterpolated,
    bool IsExtrapolated);
