/*
 * Converts a MovementState to and from the StateCorrection protocol message, field by field.
 * Create flattens the state and adds the protocol version, server tick, acknowledged input
 * sequence and the caller's jumpStarted flag. Restore rebuilds the state from a correction and
 * leaves those extra fields out.
 */
using Quavenia.Protocol;

namespace Quavenia.Simulation;

public static class MovementStateCorrectionFactory
{
    /// <summary>
    /// An absent ignored platform is sent as a false flag with all four bounds zero, so readers
    /// must check the flag rather than the bounds.
    /// </summary>
    public static StateCorrection Create(
        ProtocolVersion protocolVersion,
        long serverTick,
        long acknowledgedInputSequence,
        MovementState state,
        bool jumpStarted)
    {
        var ignoredPlatform = state.DropThroughPlatform;
        return new StateCorrection(
            protocolVersion,
            serverTick,
            acknowledgedInputSequence,
            state.Position.XMicroPixels,
            state.Position.YMicroPixels,
            state.Velocity.XMicroPixels,
            state.Velocity.YMicroPixels,
            state.IsGrounded,
            jumpStarted,
            state.CoyoteTicksRemaining,
            state.JumpBufferTicksRemaining,
            state.JumpHeld,
            state.JumpBufferHeld,
            ignoredPlatform is not null,
            ignoredPlatform?.Left ?? 0L,
            ignoredPlatform?.Top ?? 0L,
            ignoredPlatform?.Right ?? 0L,
            ignoredPlatform?.Bottom ?? 0L,
            state.HorizontalAccelerationRemainder,
            state.HorizontalPositionRemainder,
            state.VerticalAccelerationRemainder,
            state.VerticalPositionRemainder,
            state.DodgeTicksRemaining,
            state.DodgeDirection
        );
    }

    /// <summary>
    /// The ignored platform is rebuilt from its four bounds only when the flag is set, with the
    /// constructor's last argument true. The remainders and dodge counters are copied unchanged, so
    /// the restored state continues the same leftover arithmetic as the sender's.
    /// </summary>
    public static MovementState Restore(StateCorrection correction)
    {
        ArgumentNullException.ThrowIfNull(correction);
        var ignoredPlatform = correction.HasIgnoredOneWayPlatform
            ? new CollisionBox(
                correction.IgnoredPlatformLeftMicroPixels,
                correction.IgnoredPlatformTopMicroPixels,
                correction.IgnoredPlatformRightMicroPixels,
                correction.IgnoredPlatformBottomMicroPixels,
                true)
            : (CollisionBox?)null;

        return new MovementState(
            new FixedVector2(correction.PositionXMicroPixels, correction.PositionYMicroPixels),
            new FixedVector2(correction.VelocityXMicroPixelsPerSecond, correction.VelocityYMicroPixelsPerSecond),
            correction.IsGrounded,
            correction.CoyoteTicksRemaining,
            correction.JumpBufferTicksRemaining,
            correction.JumpHeld,
            correction.JumpBufferHeld,
            ignoredPlatform,
            correction.HorizontalAccelerationRemainder,
            correction.HorizontalPositionRemainder,
            correction.VerticalAccelerationRemainder,
            correction.VerticalPositionRemainder,
            correction.DodgeTicksRemaining,
            correction.DodgeDirection
        );
    }
}
