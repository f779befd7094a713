/*
 * Tests movement. It covers the authoritative server session, input validation and rate budget,
 * idle timeout, client prediction and reconciliation, remote interpolation and the fixed-step
 * clock. Every test shares protocol 1.4, the default settings and the development arena. Session()
 * gives each test a fresh server. Positions are in micro-pixels, so 1 px is 1_000_000, as the
 * teleport to 500 px shows.
 */
using Quavenia.Protocol;
using Quavenia.Simulation;
using Quavenia.Simulation.Combat;

namespace Quavenia.Tests.Simulation;

public class MovementTests
{
    /// <summary>
    /// Inputs from 1.3 are refused below, so this version is the one the session supports.
    /// </summary>
    private static readonly ProtocolVersion Version = new(1, 4);
    private static readonly MovementSettings Settings = MovementSettings.Default;
    private static readonly MovementCollisionWorld Arena = MovementCollisionWorld.DevelopmentArena();

    private static AuthoritativeMovementSession Session() => new(Settings, Arena, Version);

    /// <summary>
    /// The helper sends full right input by default, with no jump and an optional dodge direction.
    /// </summary>
    private static InputCommand Move(long sequence, double axis = 1, int dodge = 0) => new(Version, sequence, axis, false, dodgeDirection: dodge);

    [Fact]
    public void S1_AuthoritativeMovement_RunsInputsOnTheGroundAndSpawnsApart()
    {
        var session = Session();
        var start = session.State.Position;
        // One input is sent per tick, so each step acknowledges a sequence equal to the tick.
        for (var tick = 1; tick <= 10; tick++)
        {
            Assert.True(session.Submit(Move(tick)).Accepted);
            var step = session.AdvanceTick(tick);
            Assert.Equal(tick, step.AcknowledgedInputSequence);
        }

        Assert.True(session.State.IsGrounded);
        Assert.True(session.State.Position.XMicroPixels > start.XMicroPixels);
        // An unchanged Y after ten ticks of running shows the body stayed on the ground.
        Assert.Equal(start.YMicroPixels, session.State.Position.YMicroPixels);

        session.Teleport(FixedVector2.FromPixels(500, -14));
        Assert.Equal(500_000_000, session.State.Position.XMicroPixels);
        // Nudge shifts by a raw micro-pixel delta, so -1_000_000 moves 1 px left.
        session.Nudge(-1_000_000, 0);
        Assert.Equal(499_000_000, session.State.Position.XMicroPixels);

        // With a player already at spawn, the allocator must place the next one at least one
        // collider width away.
        var second = MovementSpawnAllocator.FindNonOverlappingSpawn(Settings, [MovementState.AtSpawn(Settings)]);
        Assert.True(Math.Abs(second.Position.XMicroPixels - MovementState.AtSpawn(Settings).Position.XMicroPixels) >= Settings.ColliderWidthPixels * 1_000_000L);
        // A player half a slot right of the spawn blocks the first two slots at once.
        var between = MovementState.AtSpawn(Settings) with { Position = FixedVector2.FromPixels(Settings.SpawnXPixels + 10, Settings.SpawnYPixels) };
        var third = MovementSpawnAllocator.FindNonOverlappingSpawn(Settings, [between]);
        Assert.True(Math.Abs(third.Position.XMicroPixels - between.Position.XMicroPixels) >= Settings.ColliderWidthPixels * 1_000_000L);
    }

    [Fact]
    public void Submit_RefusesDuplicateStaleFutureAndForeignProtocolInputs()
    {
        var session = Session();
        // Sending sequence 2 first makes a later 1 stale, and a second 2 a duplicate.
        Assert.True(session.Submit(Move(2)).Accepted);
        Assert.Equal("command_duplicate", session.Submit(Move(2)).RejectionCode);
        Assert.Equal("sequence_stale", session.Submit(Move(1)).RejectionCode);
        // The sequence 3 + lead is one past the furthest lead allowed beyond the accepted 2.
        Assert.Equal("sequence_future", session.Submit(Move(3 + Settings.MaximumSequenceLead)).RejectionCode);
        // Sequence 3 would be valid here, so only the protocol version causes the refusal.
        Assert.Equal("protocol_unsupported", session.Submit(new InputCommand(new ProtocolVersion(1, 3), 3, 0, false)).RejectionCode);
        // Once the session is closed, both submitting and the input budget refuse.
        session.Close();
        Assert.Equal("session_invalid", session.Submit(Move(3)).RejectionCode);
        Assert.False(session.TryConsumeInputBudget(1));
    }

    [Fact]
    public void InputBudget_AllowsABurstThenRefillsAtTheCommandRate()
    {
        var session = Session();
        // A tick-0 burst can spend the whole allowance, and the next command is refused.
        for (var i = 0; i < Settings.MaximumCommandBurst; i++) Assert.True(session.TryConsumeInputBudget(0));
        Assert.False(session.TryConsumeInputBudget(0));
        // 90 commands a second at 30 Hz refill three commands per tick.
        for (var i = 0; i < 3; i++) Assert.True(session.TryConsumeInputBudget(1));
        // After one tick, exactly three commands pass and the fourth fails.
        Assert.False(session.TryConsumeInputBudget(1));
    }

    [Fact]
    public void AdvanceTick_StopsTheBodyAfterTheInputTimeout()
    {
        var session = Session();
        session.Submit(Move(1));
        session.AdvanceTick(1);
        long tick = 1;
        while (tick < 1 + Settings.InputTimeoutTicks + 30) session.AdvanceTick(++tick);
        var rest = session.State.Position.XMicroPixels;
        session.AdvanceTick(++tick);
        Assert.Equal(0, session.State.Velocity.XMicroPixels);
        // One more tick shows the body at rest, with zero velocity and no movement.
        Assert.Equal(rest, session.State.Position.XMicroPixels);
        // Advancing to a tick already run throws, so ticks must strictly increase.
        Assert.Throws<ArgumentOutOfRangeException>(() => session.AdvanceTick(tick));
    }

    [Fact]
    public void S2_ClientPrediction_MatchesTheServerAndReplaysUnacknowledgedInputs()
    {
        var server = Session();
        var client = new ClientMovementPrediction(Settings, Arena, Version, server.State, 0);
        // Three inputs are predicted, but the server receives only the first two.
        for (var i = 0; i < 3; i++) Assert.True(client.TryPredictInput(1, false, false, false).Accepted);
        for (var tick = 1; tick <= 2; tick++)
        {
            server.Submit(client.PendingInputs[tick - 1]);
            server.AdvanceTick(tick);
        }

        var predicted = client.PredictedState;
        // The correction covers the two inputs the server ran. One input is replayed and stays
        // pending. The server matched the prediction, so the predicted state does not change.
        var result = client.Reconcile(MovementStateCorrectionFactory.Create(Version, 2, 2, server.State, false));

        Assert.True(result.Applied);
        Assert.Equal((2, 1, 1), (result.AcknowledgedInputCount, result.ReplayedInputCount, result.PendingInputCount));
        Assert.Equal(predicted, client.PredictedState);
        // The same correction a second time is stale.
        Assert.Equal("correction_stale", client.Reconcile(MovementStateCorrectionFactory.Create(Version, 2, 2, server.State, false)).RejectionCode);
        // A correction that acknowledges more than the client has sent is refused.
        Assert.Equal("acknowledgement_future", client.Reconcile(MovementStateCorrectionFactory.Create(Version, 3, 9, server.State, false)).RejectionCode);
    }

    [Fact]
    public void Reconcile_SnapsBackADodgeTheServerRefused()
    {
        var dodge = CombatSettings.LoadDefault().Dodge;
        // The gate refuses every dodge on the server, while the client predicts one to the right.
        var server = new AuthoritativeMovementSession(Settings, Arena, Version) { Dodge = dodge, DodgeGate = (_, _) => false };
        var client = new ClientMovementPrediction(Settings, Arena, Version, server.State, 0) { Dodge = dodge };
        client.TryPredictInput(0, false, false, false, 1);
        server.Submit(client.PendingInputs[0]);
        var step = server.AdvanceTick(1);

        var result = client.Reconcile(MovementStateCorrectionFactory.Create(Version, 1, step.AcknowledgedInputSequence, server.State, false));

        // The client had moved ahead before the correction. Reconciling snaps it to the server
        // position and clears the refused input.
        Assert.True(result.ErrorXBeforeCorrectionMicroPixels > 0);
        Assert.Equal(server.State.Position, client.PredictedState.Position);
        Assert.Equal(0, client.PendingInputCount);
    }

    [Fact]
    public void S3_RemoteInterpolation_BlendsSnapshotsAndBoundsExtrapolation()
    {
        var buffer = new RemoteActorInterpolationBuffer(new RemoteInterpolationSettings());
        // Each snapshot holds one actor, peer, at the given x.
        WorldMovementSnapshot At(long tick, long x) => new(Version, tick, [new ActorSnapshot("peer", x, 0, 30_000_000, 0, true)]);
        Assert.True(buffer.AddSnapshot(At(10, 0)).Accepted);
        Assert.True(buffer.AddSnapshot(At(12, 2_000_000)).Accepted);
        // A second snapshot for tick 12 is refused as stale.
        Assert.Equal("snapshot_stale", buffer.AddSnapshot(At(12, 0)).RejectionCode);

        var middle = buffer.Sample("peer", 11)!;
        Assert.True(middle.IsInterpolated);
        // Tick 11 lies halfway between x 0 and x 2_000_000, so the sample is 1_000_000.
        Assert.Equal(1_000_000, middle.PositionXMicroPixels);

        var ahead = buffer.Sample("peer", 100)!;
        Assert.True(ahead.IsExtrapolated);
        // Projection stops MaximumExtrapolationTicks past the newest snapshot: 2 ticks at 1 px a tick.
        Assert.Equal(4_000_000, ahead.PositionXMicroPixels);

        // A snapshot that omits peer removes it, and sampling then returns null.
        Assert.Equal(["peer"], buffer.AddSnapshot(new WorldMovementSnapshot(Version, 13, [])).RemovedActorIds);
        Assert.Null(buffer.Sample("peer", 13));
    }

    [Fact]
    public void S4_FixedStepAccumulator_RunsWholeTicksAndKeepsTheRest()
    {
        // At 30 Hz, one tick is about 33_333 µs.
        var accumulator = new FixedStepAccumulator(30);
        // 50_000 µs is 1.5 ticks. One tick runs, and half a tick is kept as 500_000 out of
        // 1_000_000.
        Assert.Equal(1, accumulator.ConsumeElapsedMicroseconds(50_000, 5));
        Assert.Equal(500_000, accumulator.SubTickRemainder);
        // A one-second stall is bounded per update and the backlog is kept.
        Assert.Equal(5, accumulator.ConsumeElapsedMicroseconds(1_000_000, 5));
        // The second-long stall adds 30 ticks to the half already kept, giving 30 whole ticks with
        // half a tick left. Five ticks run and 25 stay pending.
        Assert.Equal(25, accumulator.PendingTicks);
        // A negative elapsed time is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => accumulator.ConsumeElapsedMicroseconds(-1, 5));
    }
}
