/*
 * Keeps a predicted movement state running ahead of the server. Each accepted input becomes a
 * sequenced command that is stepped through the movement simulator at once and kept in a pending
 * buffer. When a server correction arrives, Reconcile checks it, drops the commands it
 * acknowledges, restores the server's state and replays the remaining commands on top. Prediction
 * and replay step with the same settings, collision world and Dodge value.
 */
using Quavenia.Protocol;
using Quavenia.Simulation.Combat;

namespace Quavenia.Simulation;

/// <summary>Client-side predicted movement state plus pending authoritative inputs.</summary>
public sealed class ClientMovementPrediction
{
    private readonly MovementSettings _settings;
    private readonly MovementCollisionWorld _collisionWorld;
    private readonly ProtocolVersion _protocolVersion;
    /// <summary>
    /// Commands not yet acknowledged. Sequences ascend because each command takes
    /// _lastIssuedSequence + 1, and TryPredictInput caps the count at MaximumPendingInputs.
    /// </summary>
    private readonly List<InputCommand> _pendingInputs = [];

    private MovementState _predictedState;
    private long _predictedTick;
    /// <summary>
    /// Server tick of the last accepted correction. A correction at or before this tick is rejected
    /// as stale.
    /// </summary>
    private long _lastCorrectionTick;
    private long _lastIssuedSequence;
    /// <summary>
    /// Starts at 0 whatever initialInputSequence is, so the first correction may acknowledge any
    /// sequence up to the last issued one.
    /// </summary>
    private long _lastAcknowledgedSequence;

    public ClientMovementPrediction(
        MovementSettings settings,
        MovementCollisionWorld collisionWorld,
        ProtocolVersion protocolVersion,
        MovementState initialState,
        long initialServerTick,
        long initialInputSequence = 0)
    {
        _settings = (settings ?? throw new ArgumentNullException(nameof(settings))).Validate();
        _collisionWorld = collisionWorld ?? throw new ArgumentNullException(nameof(collisionWorld));
        _protocolVersion = protocolVersion ?? throw new ArgumentNullException(nameof(protocolVersion));
        // The major version must equal HandshakeProtocol.CurrentVersion's major and the minor must
        // be at least 3.
        if (_protocolVersion.Major != HandshakeProtocol.CurrentVersion.Major
            || _protocolVersion.Minor < 3)
        {
            throw new ArgumentException("Client prediction requires protocol 1.3 or newer.", nameof(protocolVersion));
        }

        if (initialServerTick < 0 || initialInputSequence < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(initialServerTick));
        }

        _predictedState = initialState;
        _predictedTick = initialServerTick;
        // The initial tick also serves as the last correction tick, so only a correction for a
        // later tick is accepted.
        _lastCorrectionTick = initialServerTick;
        _lastIssuedSequence = initialInputSequence;
    }

    /// <summary>
    /// Opt-in dodge settings passed to each simulated step. Null leaves dodge disabled.
    /// </summary>
    public DodgeSettings Dodge { get; init; }

    public MovementState PredictedState => _predictedState;

    public long PredictedTick => _predictedTick;

    public long LastCorrectionTick => _lastCorrectionTick;

    public long LastIssuedSequence => _lastIssuedSequence;

    public long LastAcknowledgedSequence => _lastAcknowledgedSequence;

    public int PendingInputCount => _pendingInputs.Count;

    public int PendingInputCapacity => _settings.MaximumPendingInputs;

    public IReadOnlyList<InputCommand> PendingInputs => _pendingInputs.AsReadOnly();

    public PredictedInputResult TryPredictInput(
        double horizontalAxis,
        bool jumpPressed,
        bool jumpHeld,
        bool dropPressed,
        int dodgeDirection = 0)
    {
        // These checks run before anything is built, so a rejected input leaves the sequence, tick
        // and state unchanged.
        if (_pendingInputs.Count >= _settings.MaximumPendingInputs)
        {
            return PredictedInputResult.Reject("prediction_buffer_overflow");
        }

        // Stops the sequence + 1 below from overflowing.
        if (_lastIssuedSequence == long.MaxValue)
        {
            return PredictedInputResult.Reject("sequence_invalid");
        }

        InputCommand command;
        try
        {
            command = new InputCommand(
                _protocolVersion,
                _lastIssuedSequence + 1,
                horizontalAxis,
                jumpPressed,
                jumpHeld,
                dropPressed,
                Dodge is null ? 0 : dodgeDirection);
        }
        catch (ArgumentException)
        {
            return PredictedInputResult.Reject("input_out_of_range");
        }

        // The step reads the command's fields rather than the raw arguments, so prediction and
        // replay use identical values.
        MovementStepResult step = MovementSimulator.Step(
            _predictedState,
            new MovementInput(
                command.HorizontalAxis,
                command.JumpPressed,
                command.JumpHeld,
                command.DropPressed,
                command.DodgeDirection),
            _settings,
            _collisionWorld,
            checked(_predictedTick + 1),
            Dodge);

        // State is committed only after Step returns. An exception from Step, or from the checked
        // tick increment, leaves every field as it was.
        _predictedState = step.State;
        _predictedTick = step.ServerTick;
        _lastIssuedSequence = command.Sequence;
        _pendingInputs.Add(command);
        return PredictedInputResult.Accept(command);
    }

    public ReconciliationResult Reconcile(StateCorrection correction)
    {
        ArgumentNullException.ThrowIfNull(correction);
        if (correction.ProtocolVersion != _protocolVersion)
        {
            return ReconciliationResult.Reject("protocol_unsupported", _pendingInputs.Count);
        }

        // A correction must move forward in ticks, may not acknowledge less than before, and may
        // not acknowledge an input that was never issued.
        if (correction.ServerTick <= _lastCorrectionTick)
        {
            return ReconciliationResult.Reject("correction_stale", _pendingInputs.Count);
        }

        if (correction.AcknowledgedInputSequence < _lastAcknowledgedSequence)
        {
            return ReconciliationResult.Reject("acknowledgement_stale", _pendingInputs.Count);
        }

        if (correction.AcknowledgedInputSequence > _lastIssuedSequence)
        {
            return ReconciliationResult.Reject("acknowledgement_future", _pendingInputs.Count);
        }

        // Timers larger than the configured maxima cannot come from a valid state.
        if (correction.CoyoteTicksRemaining > _settings.CoyoteTimeTicks ||
            correction.JumpBufferTicksRemaining > _settings.JumpBufferTicks)
        {
            return ReconciliationResult.Reject("correction_invalid", _pendingInputs.Count);
        }

        MovementState restored = MovementStateCorrectionFactory.Restore(correction);
        // Measured before replay as predicted minus server position: predicted X 5000 and server X
        // 4200 give a delta of 800.
        long correctionXDelta = _predictedState.Position.XMicroPixels - restored.Position.XMicroPixels;
        long correctionYDelta = _predictedState.Position.YMicroPixels - restored.Position.YMicroPixels;
        // RemoveAll returns how many commands it removed. It drops every command whose sequence is
        // at or below the acknowledged one.
        int acknowledgedCount = _pendingInputs.RemoveAll(
            input => input.Sequence <= correction.AcknowledgedInputSequence);

        // Replay starts from the server state at its tick. A correction at tick 100 with 3
        // commands left steps ticks 101, 102 and 103.
        _predictedState = restored;
        _predictedTick = correction.ServerTick;
        int replayedCount = 0;
        foreach (InputCommand input in _pendingInputs)
        {
            MovementStepResult step = MovementSimulator.Step(
                _predictedState,
                new MovementInput(
                    input.HorizontalAxis,
                    input.JumpPressed,
                    input.JumpHeld,
                    input.DropPressed,
                    input.DodgeDirection),
                _settings,
                _collisionWorld,
                checked(_predictedTick + 1),
                Dodge);
            _predictedState = step.State;
            _predictedTick = step.ServerTick;
            replayedCount++;
        }

        // Recorded after replay, so the next correction has to carry a later tick than this one.
        _lastCorrectionTick = correction.ServerTick;
        _lastAcknowledgedSequence = correction.AcknowledgedInputSequence;
        return new ReconciliationResult(
            true,
            null,
            acknowledgedCount,
            replayedCount,
            _pendingInputs.Count,
            correctionXDelta,
            correctionYDelta);
    }
}
