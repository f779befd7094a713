using Quavenia.Protocol;
using Quavenia.Simulation.Combat;
using System;
using System.Collections.Generic;

namespace Quavenia.Simulation;

// Mutable authoritative state is owned by one game session/actor. Network I/O
// and connection transitions must enqueue commands instead of calling across
// actors or racing this object from another task.
public sealed class AuthoritativeMovementSession
{
    private readonly MovementSettings _settings;
    private readonly MovementCollisionWorld _collisionWorld;
    private readonly ProtocolVersion _negotiatedProtocol;
    private readonly SortedDictionary<long, InputCommand> _pendingInputs = new();
    private readonly long _maximumInputBudgetUnits;

    private MovementState _state;
    private long _inputBudgetUnits;
    private long _lastInputBudgetTick;
    private long _lastAcceptedSequence;
    private long _lastAppliedSequence;
    private long _lastServerTick;
    private long _lastInputTick;
    private double _latestHorizontalAxis;
    private bool _latestJumpHeld;
    private bool _jumpStartedSinceLastSnapshot;
    private bool _closed;

    // Optional dodge wiring owned by the simulation worker. Null = dodge lane gated.
    public Quavenia.Simulation.Combat.DodgeSettings Dodge { get; init; }
    public Func<long, int, bool> DodgeGate { get; set; } // (tick, dir) -> grant cooldown
    // Round-start pin: while true every player input is treated as absent,
    // exactly as after an input timeout.
    public bool Frozen { get; set; }

    public AuthoritativeMovementSession(
        MovementSettings settings,
        MovementCollisionWorld collisionWorld,
        ProtocolVersion negotiatedProtocol,
        MovementState? initialState = null)
    {
        _settings = (settings ?? throw new System.ArgumentNullException(nameof(settings)))
            .Validate();
        _collisionWorld = collisionWorld
            ?? throw new System.ArgumentNullException(nameof(collisionWorld));
        _negotiatedProtocol = negotiatedProtocol
            ?? throw new System.ArgumentNullException(nameof(negotiatedProtocol));
        _state = initialState ?? MovementState.AtSpawn(_settings);
        _maximumInputBudgetUnits =
            (long)_settings.MaximumCommandBurst * _settings.SimulationHz;
        // The budget starts full, so a new session may send a whole burst at once.
        _inputBudgetUnits = _maximumInputBudgetUnits;
    }

    public MovementState State => _state;

    // Round-respawn snap to an authoritative point.
    public void Teleport(FixedVector2 position)
    {
        // Velocity and other state reset to spawn values. Sequences and queued inputs are kept.
        _state = MovementState.AtSpawn(_settings) with { Position = position };
    }

    // Authoritative micro-pixel nudge of the position. Velocity untouched.
    public void Nudge(long deltaXMicroPixels, long deltaYMicroPixels)
    {
        _state = _state with
        {
            Position = new FixedVector2(
                _state.Position.XMicroPixels + deltaXMicroPixels,
                _state.Position.YMicroPixels + deltaYMicroPixels
            )
        };
    }

    public Quavenia.Protocol.ProtocolVersion NegotiatedProtocol => _negotiatedProtocol;
    public long LastAcceptedSequence => _lastAcceptedSequence;
    public long LastAppliedSequence => _lastAppliedSequence;
    public int PendingInputCount => _pendingInputs.Count;
    public bool IsClosed => _closed;

    public bool ConsumeJumpStartedSinceLastSnapshot()
    {
        var jumpStarted = _jumpStartedSinceLastSnapshot;
        _jumpStartedSinceLastSnapshot = false;
        return jumpStarted;
    }

    public bool TryConsumeInputBudget(long serverTick)
    {
        // A tick older than the last refill is rejected without changing the budget. A checked
        // overflow throws instead of wrapping.
        if (_closed || serverTick < _lastInputBudgetTick)
        {
            return false;
        }

        // The budget is kept in units scaled by SimulationHz: each elapsed tick adds
        // MaximumCommandsPerSecond units, and each command costs SimulationHz units. At 60 Hz, 30
        // commands per second and a burst of 4, the cap is 240 units and each tick refills 30, so
        // one command is allowed every 2 ticks once the burst is spent.
        var elapsedTicks = serverTick - _lastInputBudgetTick;
        if (elapsedTicks > 0)
        {
            var availableUnits = checked(
                elapsedTicks * _settings.MaximumCommandsPerSecond
            );
            _inputBudgetUnits = System.Math.Min(
                _maximumInputBudgetUnits,
                checked(_inputBudgetUnits + availableUnits)
            );
            _lastInputBudgetTick = serverTick;
        }

        var commandCostUnits = _settings.SimulationHz;
        if (_inputBudgetUnits < commandCostUnits)
        {
            return false;
        }

        _inputBudgetUnits -= commandCostUnits;
        return true;
    }

    // Authenticated protocol admission. Connection and wire-decoding code calls
    // this before spending actor-mailbox space or mutating authoritative state.
    public InputSubmissionResult Submit(InputCommand command)
    {
        System.ArgumentNullException.ThrowIfNull(command);

        if (_closed)
        {
            return InputSubmissionResult.Reject("session_invalid");
        }

        if (command.ProtocolVersion != _negotiatedProtocol)
        {
            return InputSubmissionResult.Reject("protocol_unsupported");
        }

        if (command.Sequence <= 0)
        {
            return InputSubmissionResult.Reject("sequence_invalid");
        }

        // Duplicates are told apart from stale sequences so each gets its own reject reason. Only
        // accepted commands advance _lastAcceptedSequence.
        if (command.Sequence == _lastAcceptedSequence)
        {
            return InputSubmissionResult.Reject("command_duplicate");
        }

        if (command.Sequence < _lastAcceptedSequence)
        {
            return InputSubmissionResult.Reject("sequence_stale");
        }

        var sequenceLead = command.Sequence - _lastAcceptedSequence;
        if (sequenceLead > _settings.MaximumSequenceLead)
        {
            return InputSubmissionResult.Reject("sequence_future");
        }

        if (_pendingInputs.Count >= _settings.MaximumPendingInputs)
        {
            return InputSubmissionResult.Reject("input_queue_full");
        }

        // The key is always above every queued sequence, so Add cannot hit a duplicate key. Values
        // are read back in ascending sequence order.
        _pendingInputs.Add(command.Sequence, command);
        _lastAcceptedSequence = command.Sequence;
        return InputSubmissionResult.Accept();
    }

    // A presentation frame may deliver many ordered player inputs. Apply every
    // pending command exactly once in sequence order, then run exactly one
    // authoritative physics step for the supplied server tick.
    public MovementSessionTick AdvanceTick(long serverTick)
    {
        if (_closed)
        {
            throw new System.InvalidOperationException(
                "A closed movement session cannot be advanced."
            );
        }

        // _lastServerTick starts at zero, so the first tick must be at least 1.
        if (serverTick <= _lastServerTick)
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(serverTick),
                "Movement ticks must be strictly increasing."
            );
        }

        var jumpPressed = false;
        var dropPressed = false;
        var dodgeDir = 0;
        foreach (var command in _pendingInputs.Values)
        {
            // The latest nonzero dodge, axis and held jump win. Jump and drop presses are ORed so
            // a press in any queued command is kept.
            if (command.DodgeDirection != 0) dodgeDir = command.DodgeDirection;            _latestHorizontalAxis = command.HorizontalAxis;
            jumpPressed |= command.JumpPressed;
            dropPressed |= command.DropPressed;
            _latestJumpHeld = command.JumpHeld;
            // Commands drained while frozen or timed out still count as applied. They are dropped,
            // not deferred.
            _lastAppliedSequence = command.Sequence;
        }
        if (_pendingInputs.Count > 0)
        {
            _lastInputTick = serverTick;
            _pendingInputs.Clear();
        }

        // A zero _lastInputTick means no input has arrived yet. The timeout is strict, so the tick
        // exactly InputTimeoutTicks after the last input still uses live input.
        if (_lastInputTick == 0 || serverTick - _lastInputTick > _settings.InputTimeoutTicks || Frozen)
        {
            // A zero stop vector is used after an exclusive input timeout or
            // while frozen. Missing samples never propagate the previous held direction.
            _latestHorizontalAxis = 0d;
            jumpPressed = false;
            dropPressed = false;
            _latestJumpHeld = false;
            // Clearing the direction here means the dodge gate is never consulted while frozen or
            // timed out.
            dodgeDir = 0;
        }

        // A dodge is granted only when configured, requested, not already
        // active and allowed by the gate.
        var stepDodge = Dodge != null
            && dodgeDir != 0
            && _state.DodgeTicksRemaining == 0
            && (DodgeGate?.Invoke(serverTick, dodgeDir) ?? false)
                ? dodgeDir
                : 0;
        var result = MovementSimulator.Step(
            _state,
            new MovementInput(_latestHorizontalAxis, jumpPressed, _latestJumpHeld, dropPressed, stepDodge),
            _settings,
            _collisionWorld,
            serverTick,
            Dodge
        );

        _state = result.State;
        // The OR keeps a jump that started on any tick until ConsumeJumpStartedSinceLastSnapshot
        // clears it.
        _jumpStartedSinceLastSnapshot |= result.JumpStarted;
        _lastServerTick = serverTick;
        return new MovementSessionTick(
            serverTick,
            _lastAppliedSequence,
            result
        );
    }

    public void Close()
    {
        // After Close, Submit rejects, TryConsumeInputBudget fails and AdvanceTick throws.
        _pendingInputs.Clear();
        _latestHorizontalAxis = 0d;
        _closed = true;
    }
}
