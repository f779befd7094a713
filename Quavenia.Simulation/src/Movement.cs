using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Simulation;

/// <summary>
/// Immutable per-tick movement input.
/// </summary>
public readonly record struct MovementInput
{
    /// <summary>
    /// Creates one movement request.
    /// </summary>
    public MovementInput(double HorizontalAxis, bool JumpPressed, bool JumpHeld = false, bool DropPressed = false, int DodgeDirection = 0)
    {
        // Parameters share the property names, so the this qualifier is required. Without it, each
        // assignment would write the parameter to itself.
        this.HorizontalAxis = HorizontalAxis;
        this.JumpPressed = JumpPressed;
        this.JumpHeld = JumpHeld;
        this.DropPressed = DropPressed;
        this.DodgeDirection = DodgeDirection;
    }

    /// <summary>
    /// Analog or keyboard axis from -1 to 1.
    /// </summary>
    public double HorizontalAxis { get; init; }

    /// <summary>
    /// True only on the tick where jump is requested.
    /// </summary>
    public bool JumpPressed { get; init; }

    /// <summary>
    /// True while jump is held after the initial press.
    /// </summary>
    public bool JumpHeld { get; init; }

    /// <summary>
    /// True on the tick where the drop-through command is requested.
    /// </summary>
    public bool DropPressed { get; init; }

    /// <summary>
    /// Grounded dodge direction from -1 to 1.
    /// </summary>
    public int DodgeDirection { get; init; }

    /// <summary>
    /// Validates finite axis bounds.
    /// </summary>
    public void Validate()
    {
        // NaN compares false against both bounds, so the range pattern alone would let it through.
        // The IsFinite test rejects NaN and both infinities before the range check runs.
        if (!double.IsFinite(HorizontalAxis) || HorizontalAxis is < -1 or > 1)
        {
            // Neither the constructor nor the init setters check ranges. Only this method enforces
            // the -1 to 1 axis bounds.
            throw new ArgumentOutOfRangeException(nameof(HorizontalAxis));
        }

        // Only -1, 0 and 1 are accepted, with 0 meaning no dodge requested.
        if (DodgeDirection is < -1 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(DodgeDirection));
        }
    }

    /// <summary>
    /// Splits the input into its components.
    /// </summary>
    public void Deconstruct(out double HorizontalAxis, out bool JumpPressed, out bool JumpHeld, out bool DropPressed, out int DodgeDirection)
    {
        // The out order must match the constructor's parameter order so that positional
        // deconstruction lines up with construction. Adding a field means updating both in the
        // same order.
        HorizontalAxis = this.HorizontalAxis;
        JumpPressed = this.JumpPressed;
        JumpHeld = this.JumpHeld;
        DropPressed = this.DropPressed;
        DodgeDirection = this.DodgeDirection;
    }
}

/// <summary>
/// Server-authored authoritative movement body state.
/// </summary>
public readonly record struct MovementState
{
    /// <summary>
    /// Creates an immutable movement state.
    /// </summary>
    public MovementState(
        FixedVector2 Position,
        FixedVector2 Velocity,
        bool IsGrounded,
        int CoyoteTicksRemaining,
        int JumpBufferTicksRemaining,
        bool JumpHeld,
        bool JumpBufferHeld,
        CollisionBox? DropThroughPlatform,
        long HorizontalAccelerationRemainder,
        long HorizontalPositionRemainder,
        long VerticalAccelerationRemainder,
        long VerticalPositionRemainder,
        int DodgeTicksRemaining = 0,
        int DodgeDirection = 0)
    {
        // Record struct equality compares every field, including the four remainders and the dodge
        // fields. Two states at the same Position but with different remainders are therefore not
        // equal.
        this.Position = Position;
        this.Velocity = Velocity;
        this.IsGrounded = IsGrounded;
        this.CoyoteTicksRemaining = CoyoteTicksRemaining;
        this.JumpBufferTicksRemaining = JumpBufferTicksRemaining;
        this.JumpHeld = JumpHeld;
        this.JumpBufferHeld = JumpBufferHeld;
        // Null means no platform is being dropped through. AtSpawn starts with null.
        this.DropThroughPlatform = DropThroughPlatform;
        // The four remainders are raw long values. AtSpawn starts them all at zero, so a fresh
        // body carries no leftover fractional motion.
        this.HorizontalAccelerationRemainder = HorizontalAccelerationRemainder;
        this.HorizontalPositionRemainder = HorizontalPositionRemainder;
        this.VerticalAccelerationRemainder = VerticalAccelerationRemainder;
        this.VerticalPositionRemainder = VerticalPositionRemainder;
        // The two dodge parameters are optional and default to 0. AtSpawn omits them, so a spawned
        // body has no active dodge.
        this.DodgeTicksRemaining = DodgeTicksRemaining;
        this.DodgeDirection = DodgeDirection;
    }

    /// <summary>
    /// Fractional world-pixel position.
    /// </summary>
    public FixedVector2 Position { get; init; }

    /// <summary>
    /// Fractional world velocity.
    /// </summary>
    public FixedVector2 Velocity { get; init; }

    /// <summary>
    /// True while grounded.
    /// </summary>
    public bool IsGrounded { get; init; }

    /// <summary>
    /// Remaining ticks when an ungrounded body may still jump.
    /// </summary>
    public int CoyoteTicksRemaining { get; init; }

    /// <summary>
    /// Remaining ticks for the buffered jump request.
    /// </summary>
    public int JumpBufferTicksRemaining { get; init; }

    /// <summary>
    /// True while the current jump is held.
    /// </summary>
    public bool JumpHeld { get; init; }

    /// <summary>
    /// True while the buffered jump input is held.
    /// </summary>
    public bool JumpBufferHeld { get; init; }

    /// <summary>
    /// Current platform being dropped through, when active.
    /// </summary>
    public CollisionBox? DropThroughPlatform { get; init; }

    /// <summary>
    /// Horizontal acceleration remainder.
    /// </summary>
    public long HorizontalAccelerationRemainder { get; init; }

    /// <summary>
    /// Horizontal position remainder.
    /// </summary>
    public long HorizontalPositionRemainder { get; init; }

    /// <summary>
    /// Vertical acceleration remainder.
    /// </summary>
    public long VerticalAccelerationRemainder { get; init; }

    /// <summary>
    /// Vertical position remainder.
    /// </summary>
    public long VerticalPositionRemainder { get; init; }

    /// <summary>
    /// Remaining grounded dodge ticks, or zero when no dodge is active.
    /// </summary>
    public int DodgeTicksRemaining { get; init; }

    /// <summary>
    /// Current grounded dodge direction, zero when no dodge is active.
    /// </summary>
    public int DodgeDirection { get; init; }

    /// <summary>
    /// Creates a grounded body at the configured near spawn.
    /// </summary>
    public static MovementState AtSpawn(MovementSettings settings) => new(
        FixedVector2.FromPixels(settings.SpawnXPixels, settings.SpawnYPixels),
        FixedVector2.Zero,
        true,
        settings.CoyoteTimeTicks,
        0,
        false,
        false,
        null,
        0,
        0,
        0,
        0);

    /// <summary>
    /// Splits the state into its components.
    /// </summary>
    public void Deconstruct(
        out FixedVector2 Position,
        out FixedVector2 Velocity,
        out bool IsGrounded,
        out int CoyoteTicksRemaining,
        out int JumpBufferTicksRemaining,
        out bool JumpHeld,
        out bool JumpBufferHeld,
        out CollisionBox? DropThroughPlatform,
        out long HorizontalAccelerationRemainder,
        out long HorizontalPositionRemainder,
        out long VerticalAccelerationRemainder,
        out long VerticalPositionRemainder,
        out int DodgeTicksRemaining,
        out int DodgeDirection)
    {
        // Unlike the constructor, this signature lists the two optional dodge fields as required
        // outs. Positional deconstruction therefore always needs all fourteen variables.
        Position = this.Position;
        Velocity = this.Velocity;
        IsGrounded = this.IsGrounded;
        CoyoteTicksRemaining = this.CoyoteTicksRemaining;
        JumpBufferTicksRemaining = this.JumpBufferTicksRemaining;
        JumpHeld = this.JumpHeld;
        JumpBufferHeld = this.JumpBufferHeld;
        DropThroughPlatform = this.DropThroughPlatform;
        HorizontalAccelerationRemainder = this.HorizontalAccelerationRemainder;
        HorizontalPositionRemainder = this.HorizontalPositionRemainder;
        VerticalAccelerationRemainder = this.VerticalAccelerationRemainder;
        VerticalPositionRemainder = this.VerticalPositionRemainder;
        DodgeTicksRemaining = this.DodgeTicksRemaining;
        DodgeDirection = this.DodgeDirection;
    }
}

/// <summary>
/// Result for one authoritative movement step.
/// </summary>
public readonly record struct MovementStepResult
{
    /// <summary>
    /// Creates one deterministic step result.
    /// </summary>
    public MovementStepResult(
        long ServerTick,
        MovementState State,
        bool JumpStarted,
        bool HitHorizontal,
        bool HitVertical,
        bool Landed,
        bool HitCeiling,
        bool DodgeStarted = false)
    {
        // ServerTick is the tick number after the step, not the tick the input was applied on.
        this.ServerTick = ServerTick;
        this.State = State;
        // The outcome flags are set independently of each other. For example, HitVertical and
        // Landed can both be true on the same step.
        this.JumpStarted = JumpStarted;
        this.HitHorizontal = HitHorizontal;
        this.HitVertical = HitVertical;
        this.Landed = Landed;
        this.HitCeiling = HitCeiling;
        // The default of false lets callers that do not model dodging leave this argument off.
        this.DodgeStarted = DodgeStarted;
    }

    /// <summary>
    /// Server tick number after the step.
    /// </summary>
    public long ServerTick { get; init; }

    /// <summary>
    /// Authoritative body state after the step.
    /// </summary>
    public MovementState State { get; init; }

    /// <summary>
    /// True when this step launched the body.
    /// </summary>
    public bool JumpStarted { get; init; }

    /// <summary>
    /// True when movement was corrected by a wall.
    /// </summary>
    public bool HitHorizontal { get; init; }

    /// <summary>
    /// True when movement was corrected vertically.
    /// </summary>
    public bool HitVertical { get; init; }

    /// <summary>
    /// True when this step landed on the floor.
    /// </summary>
    public bool Landed { get; init; }

    /// <summary>
    /// True when movement was corrected by terrain while moving upward.
    /// </summary>
    public bool HitCeiling { get; init; }

    /// <summary>
    /// True on the first grounded tick of a dodge.
    /// </summary>
    public bool DodgeStarted { get; init; }

    /// <summary>
    /// Splits the result into its components.
    /// </summary>
    public void Deconstruct(
        out long ServerTick,
        out MovementState State,
        out bool JumpStarted,
        out bool HitHorizontal,
        out bool HitVertical,
        out bool Landed,
        out bool HitCeiling,
        out bool DodgeStarted)
    {
        // Keep this order identical to the constructor's parameter order, including DodgeStarted
        // as the last out.
        ServerTick = this.ServerTick;
        State = this.State;
        JumpStarted = this.JumpStarted;
        HitHorizontal = this.HitHorizontal;
        HitVertical = this.HitVertical;
        Landed = this.Landed;
        HitCeiling = this.HitCeiling;
        DodgeStarted = this.DodgeStarted;
    }
}
