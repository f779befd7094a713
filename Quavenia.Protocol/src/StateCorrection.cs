/*
 * Immutable snapshot of authoritative movement state, serialized to JSON through its annotated
 * constructor. Positions and velocities are whole longs in millionths of a pixel. The constructor
 * checks dodge consistency, non-negative counters and timers, and a non-empty ignored platform box
 * before assigning any property, so no instance can hold those values out of range.
 */
namespace Quavenia.Protocol;

using System.Text.Json.Serialization;

/// <summary>
/// Authoritative correction in canonical 1,000,000ths-of-pixel units.
/// </summary>
public sealed record StateCorrection
{
    /// <summary>
    /// Scale shared by every MicroPixels field: 2.5 pixels is 2_500_000, and a velocity of
    /// 1_000_000 per second is one pixel per second.
    /// </summary>
    public const long FixedUnitsPerPixel = 1_000_000L;

    [JsonConstructor]
    public StateCorrection(
        ProtocolVersion protocolVersion, long serverTick, long acknowledgedInputSequence,
        long positionXMicroPixels, long positionYMicroPixels, long velocityXMicroPixelsPerSecond, long velocityYMicroPixelsPerSecond,
        bool isGrounded, bool jumpStarted, int coyoteTicksRemaining = 0, int jumpBufferTicksRemaining = 0,
        bool jumpHeld = false, bool jumpBufferHeld = false,
        bool hasIgnoredOneWayPlatform = false,
        long ignoredPlatformLeftMicroPixels = 0, long ignoredPlatformTopMicroPixels = 0,
        long ignoredPlatformRightMicroPixels = 0, long ignoredPlatformBottomMicroPixels = 0,
        long horizontalAccelerationRemainder = 0, long horizontalPositionRemainder = 0,
        long verticalAccelerationRemainder = 0, long verticalPositionRemainder = 0,
        int dodgeTicksRemaining = 0, int dodgeDirection = 0)
    {
        // Ticks must lie in [0, 600] and direction in -1 to 1, and a dodge is active exactly when
        // both are set. Because > binds tighter than !=, ticks 5 with direction 0, or ticks 0 with
        // direction 1, throws. Every such failure names dodgeTicksRemaining.
        if (dodgeTicksRemaining is < 0 or > 600 || dodgeDirection is < -1 or > 1 || dodgeTicksRemaining > 0 != (dodgeDirection != 0))
            throw new ArgumentOutOfRangeException(nameof(dodgeTicksRemaining), "Dodge state is inconsistent.");

        ArgumentNullException.ThrowIfNull(protocolVersion);
        // Zero is allowed for both the tick and the acknowledged sequence, unlike InputCommand,
        // whose sequence must be above zero.
        if (serverTick < 0) throw new ArgumentOutOfRangeException(nameof(serverTick));
        if (acknowledgedInputSequence < 0) throw new ArgumentOutOfRangeException(nameof(acknowledgedInputSequence));
        // A negative value in either timer throws under the coyoteTicksRemaining name.
        if (coyoteTicksRemaining < 0 || jumpBufferTicksRemaining < 0)
            throw new ArgumentOutOfRangeException(nameof(coyoteTicksRemaining), "Movement action timers cannot be negative.");
        // Bounds are only checked while the flag is set; otherwise the four edges are stored
        // unchecked. Left 10 and right 10 gives zero width and throws.
        if (hasIgnoredOneWayPlatform &&
            (ignoredPlatformRightMicroPixels <= ignoredPlatformLeftMicroPixels ||
             ignoredPlatformBottomMicroPixels <= ignoredPlatformTopMicroPixels))
            throw new ArgumentException("Ignored one-way platform bounds must have positive width and height.");

        // All checks run before any assignment, so a throw leaves no partly built instance.
        ProtocolVersion = protocolVersion;
        ServerTick = serverTick;
        AcknowledgedInputSequence = acknowledgedInputSequence;
        PositionXMicroPixels = positionXMicroPixels; PositionYMicroPixels = positionYMicroPixels;
        VelocityXMicroPixelsPerSecond = velocityXMicroPixelsPerSecond; VelocityYMicroPixelsPerSecond = velocityYMicroPixelsPerSecond;
        IsGrounded = isGrounded; JumpStarted = jumpStarted; CoyoteTicksRemaining = coyoteTicksRemaining;
        JumpBufferTicksRemaining = jumpBufferTicksRemaining;
        JumpHeld = jumpHeld; JumpBufferHeld = jumpBufferHeld;
        HasIgnoredOneWayPlatform = hasIgnoredOneWayPlatform;
        IgnoredPlatformLeftMicroPixels = ignoredPlatformLeftMicroPixels;
        IgnoredPlatformTopMicroPixels = ignoredPlatformTopMicroPixels;
        IgnoredPlatformRightMicroPixels = ignoredPlatformRightMicroPixels;
        IgnoredPlatformBottomMicroPixels = ignoredPlatformBottomMicroPixels;
        // The four remainders take any long value without a check and are stored as given.
        HorizontalAccelerationRemainder = horizontalAccelerationRemainder;
        HorizontalPositionRemainder = horizontalPositionRemainder;
        VerticalAccelerationRemainder = verticalAccelerationRemainder;
        VerticalPositionRemainder = verticalPositionRemainder;
        DodgeTicksRemaining = dodgeTicksRemaining;
        DodgeDirection = dodgeDirection;
    }

    public ProtocolVersion ProtocolVersion { get; }
    public long ServerTick { get; }
    public long AcknowledgedInputSequence { get; }
    public long PositionXMicroPixels { get; }
    public long PositionYMicroPixels { get; }
    public long VelocityXMicroPixelsPerSecond { get; }
    public long VelocityYMicroPixelsPerSecond { get; }
    public bool IsGrounded { get; }
    public bool JumpStarted { get; }
    public int CoyoteTicksRemaining { get; }
    public int JumpBufferTicksRemaining { get; }
    public bool JumpHeld { get; }
    public bool JumpBufferHeld { get; }
    public bool HasIgnoredOneWayPlatform { get; }
    public long IgnoredPlatformLeftMicroPixels { get; }
    public long IgnoredPlatformTopMicroPixels { get; }
    public long IgnoredPlatformRightMicroPixels { get; }
    public long IgnoredPlatformBottomMicroPixels { get; }
    public long HorizontalAccelerationRemainder { get; }
    public long HorizontalPositionRemainder { get; }
    public long VerticalAccelerationRemainder { get; }
    public long VerticalPositionRemainder { get; }
    public int DodgeTicksRemaining { get; }
    /// <summary>-1 left, 0 none, +1 right.</summary>
    public int DodgeDirection { get; }
}
