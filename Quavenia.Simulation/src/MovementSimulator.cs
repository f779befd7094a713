/*
 * Advances a body's movement by a single fixed tick in long micro-pixel units, with Y growing
 * downward so negative vertical velocity means rising. Step settles drop-through, swim, jump and
 * dodge intent, then moves horizontally and collides, then applies gravity and moves vertically,
 * and last updates the coyote and jump-buffer counters. Every division leftover is stored in the
 * returned state and added back on the next call, so sub-micro-pixel fractions accumulate instead
 * of being lost.
 */
using Quavenia.Protocol;
using Quavenia.Simulation.Combat;

namespace Quavenia.Simulation;

public static class MovementSimulator
{
    /// <summary>
    /// Divisor for every percentage setting here: control, swim speed and jump release percents are
    /// multiplied in, then divided by 100.
    /// </summary>
    private const long AccelerationDivisorScale = 100L;
    public const int SwimSpeedPercent = 55;

    /// <summary>
    /// Swim rise is set, negated because up is negative Y, while swim mode is active; swim sink
    /// replaces the maximum fall speed while in liquid.
    /// </summary>
    public const int SwimRisePixelsPerSecond = 140;
    public const int SwimSinkPixelsPerSecond = 90;

    /// <summary>
    /// Requires non-null settings and world and a positive serverTick, which is only copied into
    /// the result. Without dodge settings no dash starts or continues.
    /// </summary>
    public static MovementStepResult Step(
        MovementState current,
        MovementInput input,
        MovementSettings settings,
        MovementCollisionWorld collisionWorld,
        long serverTick,
        DodgeSettings? dodge = null
    )
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(collisionWorld);
        settings.Validate();
        input.Validate();

        if (serverTick <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(serverTick));
        }

        var halfColliderWidth = (long)settings.ColliderWidthPixels * FixedVector2.UnitsPerPixel / 2L;
        var halfColliderHeight = (long)settings.ColliderHeightPixels * FixedVector2.UnitsPerPixel / 2L;

        // Drop-through needs drop pressed while grounded and a platform that the world reports
        // under the collider.
        CollisionBox? supportingPlatform = input.DropPressed && current.IsGrounded
            ? collisionWorld.FindSupportingPlatform(
                current.Position.XMicroPixels, current.Position.YMicroPixels,
                halfColliderWidth, halfColliderHeight)
            : null;
        var droppingThroughPlatform = supportingPlatform.HasValue;

        // A liquid amount of 4 or more counts as swimming. Swim mode also needs a jump input
        // without drop; it rises at a fixed speed and clears the jump buffer. Drop-through and
        // swim mode both make the step start airborne.
        var swimming = collisionWorld.LiquidAmountAt(current.Position) >= 4;
        var swimMode = swimming && (input.JumpHeld || input.JumpPressed) && !input.DropPressed;
        var startedGrounded = current.IsGrounded && !droppingThroughPlatform && !swimMode;

        var evaluatedCoyoteTicks = current.CoyoteTicksRemaining;
        var canHoldJump = !input.DropPressed && input.JumpHeld;
        var evaluatedJumpBufferTicks = input.DropPressed
            ? 0
            : input.JumpPressed
                ? settings.JumpBufferTicks
                : current.JumpBufferTicksRemaining;
        var evaluatedJumpBufferHeld = input.JumpPressed ? canHoldJump : current.JumpBufferHeld;

        // A buffered jump whose button is no longer held loses its held flag, so it will fire
        // already cut.
        if (evaluatedJumpBufferTicks > 0 && !canHoldJump)
        {
            evaluatedJumpBufferHeld = false;
        }

        var nextVelocity = current.Velocity;
        var ignoredOneWayPlatform = supportingPlatform ?? current.DropThroughPlatform;
        var previousAccelerationRemainder = current.HorizontalAccelerationRemainder;
        var previousPositionRemainder = current.HorizontalPositionRemainder;
        var previousVerticalAccelerationRemainder = current.VerticalAccelerationRemainder;
        var previousVerticalPositionRemainder = current.VerticalPositionRemainder;
        var jumpStarted = false;

        if (swimMode)
        {
            nextVelocity = nextVelocity.WithY(-SwimRisePixelsPerSecond * 1_000_000L);
            previousVerticalAccelerationRemainder = 0L;
            evaluatedJumpBufferTicks = 0;
            evaluatedJumpBufferHeld = false;
        }

        if (droppingThroughPlatform)
        {
            evaluatedCoyoteTicks = 0;
            evaluatedJumpBufferTicks = 0;
            evaluatedJumpBufferHeld = false;
            previousVerticalAccelerationRemainder = 0L;
            previousVerticalPositionRemainder = 0L;
        }

        // A buffered press jumps when the body began grounded or has coyote ticks left; the
        // vertical leftovers reset so the jump speed is exact.
        if (evaluatedJumpBufferTicks > 0 && (startedGrounded || evaluatedCoyoteTicks > 0))
        {
            nextVelocity = nextVelocity.WithY(settings.JumpVelocityPixelsPerSecond * FixedVector2.UnitsPerPixel);
            previousVerticalAccelerationRemainder = 0L;
            previousVerticalPositionRemainder = 0L;
            if (!evaluatedJumpBufferHeld)
            {
                nextVelocity = nextVelocity.WithY(ApplyJumpReleaseCut(nextVelocity.YMicroPixels, settings));
            }
            evaluatedCoyoteTicks = 0;
            evaluatedJumpBufferTicks = 0;
            evaluatedJumpBufferHeld = false;
            jumpStarted = true;
        }

        // Releasing jump while still rising cuts the ascent.
        if (!jumpStarted && current.JumpHeld && !canHoldJump && nextVelocity.YMicroPixels < 0L)
        {
            nextVelocity = nextVelocity.WithY(ApplyJumpReleaseCut(nextVelocity.YMicroPixels, settings));
        }

        var simulatedDodgeTicksRemaining = current.DodgeTicksRemaining;
        var simulatedDodgeDirection = current.DodgeDirection;
        var dodgeStarted = false;
        // A dash starts only with dodge settings, no dash running and a non-zero input direction.
        if (dodge is not null && simulatedDodgeTicksRemaining == 0 && input.DodgeDirection is not 0)
        {
            simulatedDodgeTicksRemaining = dodge.DurationTicks;
            simulatedDodgeDirection = input.DodgeDirection;
            dodgeStarted = true;
        }

        var hasAxisIntent = input.HorizontalAxis != 0d;
        // Axis 1.0 becomes 1,000,000, so run speed 200 targets 200 * 1,000,000 * 100 / 100 =
        // 200,000,000 micro-pixels per second, or 110,000,000 when swimming.
        var axisMicroSign = (long)Math.Round(
            input.HorizontalAxis * 1_000_000d,
            MidpointRounding.AwayFromZero
        );

        var targetVelocity = settings.RunSpeedPixelsPerSecond * axisMicroSign
            * (swimming ? SwimSpeedPercent : 100) / AccelerationDivisorScale;
        var startVelocity = nextVelocity.XMicroPixels;
        var rate = hasAxisIntent
            ? settings.GroundAccelerationPixelsPerSecondSquared
            : settings.GroundDecelerationPixelsPerSecondSquared;
        var controlPercent = !startedGrounded || jumpStarted ? settings.AirControlPercent : 100;
        var velocityDelta = targetVelocity - startVelocity;
        long microPixels;

        if (dodge is not null && simulatedDodgeTicksRemaining > 0)
        {
            // Dodge dash: the travel distance is spread evenly over the dash
            // ticks, and the velocity reports the dash speed while it lasts.
            var travelMicroPixels = (long)dodge.TravelPixels * 1_000_000L;
            // Each tick moves the difference of two floored cumulative distances, so the dash sums
            // to TravelPixels exactly: 100 px over 3 ticks gives 33,333,333, 33,333,333 and
            // 33,333,334 micro-pixels.
            var stepIndex = dodge.DurationTicks - simulatedDodgeTicksRemaining;
            var displacementThisTick =
                simulatedDodgeDirection
                * (travelMicroPixels * (long)(stepIndex + 1) / dodge.DurationTicks
                   - travelMicroPixels * (long)stepIndex / dodge.DurationTicks);
            nextVelocity = nextVelocity.WithX(
                simulatedDodgeDirection * travelMicroPixels * settings.SimulationHz / dodge.DurationTicks);
            previousAccelerationRemainder = 0L;
            previousPositionRemainder = 0L;
            microPixels = displacementThisTick;
            // The start tick counts, so a dash lasts DurationTicks steps; its last step zeroes the
            // direction and horizontal velocity.
            simulatedDodgeTicksRemaining -= 1;
            if (simulatedDodgeTicksRemaining == 0)
            {
                simulatedDodgeDirection = 0;
                nextVelocity = nextVelocity.WithX(0L);
            }
        }
        else
        {
            if (velocityDelta != 0L)
            {
                var direction = Math.Sign(velocityDelta);
                // The per-tick change is rate * 1,000,000 * controlPercent / (Hz * 100), with the
                // leftover kept signed: rate 1200 at 100 percent and 60 Hz gives 20,000,000
                // micro-pixels per second. Air control applies if the step began airborne or
                // jumped.
                var accelerationNumerator = checked(rate * 1_000_000L * controlPercent * direction + previousAccelerationRemainder);
                var accelerationMicroDelta = accelerationNumerator / (settings.SimulationHz * AccelerationDivisorScale);
                previousAccelerationRemainder = accelerationNumerator % (settings.SimulationHz * AccelerationDivisorScale);
                if (Math.Abs(accelerationMicroDelta) < Math.Abs(velocityDelta))
                {
                    nextVelocity = nextVelocity.WithX(checked(startVelocity + accelerationMicroDelta));
                }
                else
                {
                    nextVelocity = nextVelocity.WithX(targetVelocity);
                    previousAccelerationRemainder = 0L;
                }
            }
            else
            {
                previousAccelerationRemainder = 0L;
            }

            // Displacement averages the start and end velocity: (v0 + v1 + leftover) / (2 * Hz).
            // From 0 to 20,000,000 at 60 Hz that gives 166,666 micro-pixels with a leftover of 80.
            var positionNumerator = checked(startVelocity + nextVelocity.XMicroPixels + previousPositionRemainder);
            microPixels = positionNumerator / (2L * settings.SimulationHz);
            previousPositionRemainder = positionNumerator % (2L * settings.SimulationHz);
        }

        // Horizontal motion resolves first and ignores no platform; a wall hit zeroes horizontal
        // velocity and both horizontal leftovers.
        var movement = collisionWorld.MoveAndCollide(current.Position, microPixels, 0L,
            halfColliderWidth, halfColliderHeight, null);
        var position = movement.Position;
        if (movement.HitHorizontal)
        {
            nextVelocity = nextVelocity.WithX(0L);
            previousAccelerationRemainder = 0L;
            previousPositionRemainder = 0L;
        }

        // Staying grounded needs a grounded start, no jump and support after the sideways move; in
        // that case the vertical pass is skipped. A jump tick goes through the vertical pass and
        // so already gets one tick of gravity.
        var hadHorizontalSupport =
            !jumpStarted
            && startedGrounded
            && collisionWorld.HasSupport(
                position.XMicroPixels,
                position.YMicroPixels,
                halfColliderWidth,
                halfColliderHeight);
        var grounded = hadHorizontalSupport;
        var hitVertical = false;
        var landed = false;
        var hitCeiling = false;

        if (jumpStarted)
        {
            grounded = false;
        }

        if (grounded)
        {
            nextVelocity = nextVelocity.WithY(0L);
            previousVerticalAccelerationRemainder = 0L;
            previousVerticalPositionRemainder = 0L;
        }
        else
        {
            var startVertical = nextVelocity.YMicroPixels;
            // G 1800 at 60 Hz adds 30,000,000 per tick, or 7,500,000 in liquid, where gravity is
            // quartered; the leftover carries over.
            var gravityMicroDelta = checked((settings.GravityPixelsPerSecondSquared * 1_000_000L) / (swimming ? 4 : 1) + previousVerticalAccelerationRemainder);
            var initialGravity = gravityMicroDelta / settings.SimulationHz;
            previousVerticalAccelerationRemainder = gravityMicroDelta % settings.SimulationHz;
            var maximumFallSpeed = (swimming ? SwimSinkPixelsPerSecond : settings.MaximumFallSpeedPixelsPerSecond) * 1_000_000L;
            // The cap limits only downward speed; reaching it drops the gravity leftover.
            var fallingVelocity = Math.Min(checked(startVertical + initialGravity), maximumFallSpeed);
            nextVelocity = nextVelocity.WithY(fallingVelocity);
            if (fallingVelocity >= maximumFallSpeed)
            {
                previousVerticalAccelerationRemainder = 0L;
            }

            var microVerticalPixels = checked(startVertical + fallingVelocity + previousVerticalPositionRemainder);
            var verticalMicroPixels = microVerticalPixels / (2L * settings.SimulationHz);
            previousVerticalPositionRemainder = microVerticalPixels % (2L * settings.SimulationHz);

            var verticalResult = collisionWorld.MoveAndCollide(position, 0L, verticalMicroPixels,
                halfColliderWidth, halfColliderHeight, ignoredOneWayPlatform);
            position = verticalResult.Position;

            hitVertical = verticalResult.HitVertical;
            landed = verticalResult.Landed;
            hitCeiling = verticalResult.HitCeiling;
            grounded = collisionWorld.HasSupport(
                position.XMicroPixels,
                position.YMicroPixels,
                halfColliderWidth,
                halfColliderHeight);

            if (landed || hitCeiling)
            {
                nextVelocity = nextVelocity.WithY(0L);
                previousVerticalAccelerationRemainder = 0L;
                previousVerticalPositionRemainder = 0L;
            }

            // A buffered jump also fires on the landing tick, so a press made just before touching
            // down still counts.
            if (grounded && !jumpStarted && evaluatedJumpBufferTicks > 0)
            {
                nextVelocity = nextVelocity.WithY(settings.JumpVelocityPixelsPerSecond * 1_000_000L);
                previousVerticalAccelerationRemainder = 0L;
                previousVerticalPositionRemainder = 0L;
                if (!evaluatedJumpBufferHeld)
                {
                    nextVelocity = nextVelocity.WithY(ApplyJumpReleaseCut(nextVelocity.YMicroPixels, settings));
                }
                evaluatedJumpBufferTicks = 0;
                evaluatedJumpBufferHeld = false;
                jumpStarted = true;
                grounded = false;
            }
        }

        var simulatedIgnoredOneWayPlatform = ignoredOneWayPlatform;
        // The dropped platform stays ignored, and is passed to vertical collision, until the
        // collider's lower edge (centre plus half height) passes the platform's top.
        if (simulatedIgnoredOneWayPlatform is { } ignoredPlatform
            && position.YMicroPixels + halfColliderHeight > ignoredPlatform.Top)
        {
            simulatedIgnoredOneWayPlatform = null;
        }

        // Coyote ticks refill while grounded and on the tick the body walks off a ledge, then
        // count down by one per airborne tick; a jump empties them.
        if (jumpStarted)
        {
            evaluatedCoyoteTicks = 0;
        }
        else if (grounded)
        {
            evaluatedCoyoteTicks = settings.CoyoteTimeTicks;
        }
        else if (startedGrounded)
        {
            evaluatedCoyoteTicks = settings.CoyoteTimeTicks;
        }
        else if (evaluatedCoyoteTicks > 0)
        {
            evaluatedCoyoteTicks -= 1;
        }

        // The buffer ticks down in the same step it is filled, so JumpBufferTicks 6 leaves 5 after
        // an airborne press.
        if (evaluatedJumpBufferTicks > 0)
        {
            evaluatedJumpBufferTicks -= 1;
        }

        var simulatedState = new MovementState(
            position,
            nextVelocity,
            grounded,
            evaluatedCoyoteTicks,
            evaluatedJumpBufferTicks,
            canHoldJump,
            evaluatedJumpBufferHeld,
            simulatedIgnoredOneWayPlatform,
            previousAccelerationRemainder,
            previousPositionRemainder,
            previousVerticalAccelerationRemainder,
            previousVerticalPositionRemainder,
            simulatedDodgeTicksRemaining,
            simulatedDodgeDirection
        );

        return new MovementStepResult(
            serverTick,
            simulatedState,
            jumpStarted,
            movement.HitHorizontal,
            hitVertical,
            landed,
            hitCeiling,
            dodgeStarted
        );
    }

    /// <summary>
    /// Scales velocity by JumpReleaseVelocityPercent / 100, truncating toward zero: -600,000,000 at
    /// 50 percent gives -300,000,000.
    /// </summary>
    private static long ApplyJumpReleaseCut(long upwardVelocity, MovementSettings settings) =>
        checked(upwardVelocity * settings.JumpReleaseVelocityPercent) / AccelerationDivisorScale;
}
