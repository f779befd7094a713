/*
 * Checks three parts of the client's reconnect handling. The first is a schedule that spaces
 * reconnect attempts and gives up after a time window. The second is an outbox that keeps sent
 * commands until they are resolved, so they can be replayed within bounds of size and age. The
 * third is a set of pending commands that holds one command per key until it resolves or times
 * out. All times are in milliseconds.
 */
using Quavenia.Client;

namespace Quavenia.Tests.Client;

public sealed class C3_ReconnectTests
{
    [Fact]
    public void C3_ReconnectSchedule_BacksOffOneAttemptPerRung_AndGivesUpPastTheWindow()
    {
        var schedule = new ReconnectSchedule(windowMilliseconds: 4000);
        schedule.Lost(0);
        Assert.False(schedule.Due(249));
        // The first rung comes due 250 ms after the loss.
        Assert.True(schedule.Due(250));
        Assert.False(schedule.Due(260)); // one rung, one attempt
        schedule.Lost(300); // a repeated loss report neither restarts the window nor the ladder
        schedule.AttemptFailed(300);
        Assert.Equal(ReconnectPhase.Waiting, schedule.Phase);
        Assert.False(schedule.Due(799));
        // The next rung is due 500 ms after the failure at 300.
        Assert.True(schedule.Due(800));
        Assert.Equal(2, schedule.Attempts);
        schedule.AttemptFailed(900);
        // At 4001 the 4000 ms window opened by the loss at 0 has passed, so nothing more comes due
        // and the schedule gives up.
        Assert.False(schedule.Due(4001));
        Assert.Equal(ReconnectPhase.GaveUp, schedule.Phase);

        // Connecting clears the ladder, so a new loss starts again at the 250 ms rung with one
        // attempt.
        schedule.Connected();
        schedule.Lost(10_000);
        Assert.True(schedule.Due(10_250));
        Assert.Equal(1, schedule.Attempts);
    }

    [Fact]
    public void C3_CommandOutbox_KeepsUnresolvedIntentsForReplay_BoundedBySizeAndAge()
    {
        var outbox = new CommandOutbox();
        var first = Guid.NewGuid();
        outbox.Record(first, "hut", "{}", 0);
        outbox.Record(first, "hut", "{}", 5);
        outbox.Record(Guid.Empty, "hut", "{}", 5);
        // The repeated id and the empty id add nothing.
        Assert.Equal(1, outbox.Count);

        // Recording Capacity more entries pushes out the oldest one.
        for (var i = 0; i < CommandOutbox.Capacity; i++) outbox.Record(Guid.NewGuid(), "move", "{}", 100_000);
        Assert.DoesNotContain(outbox.Entries, e => e.OperationId == first); // the oldest made room
        var resolved = outbox.Entries[0].OperationId;
        Assert.True(outbox.Resolve(resolved));
        // Resolve succeeds once per id and returns false after that.
        Assert.False(outbox.Resolve(resolved));

        outbox.Record(Guid.NewGuid(), "late", "{}", 221_000);
        // At 221_000 the entries recorded at 100_000 are expired, which is all Capacity - 1 left
        // after the resolve. The late entry is replayed, and its attempt count reads 2.
        var (replay, expired) = outbox.TakeForReplay(221_000);
        Assert.Equal(CommandOutbox.Capacity - 1, expired);
        Assert.Equal(("late", 2), (replay.Single().Rpc, replay.Single().Attempts));
    }

    [Fact]
    public void C3_PendingCommands_HoldOneCommandPerKey_UntilResolvedOrTimedOut()
    {
        var pending = new PendingCommands();
        var transfer = Guid.NewGuid();
        Assert.True(pending.TryBegin("chest:1", transfer, 0));
        // A held key refuses a second command, while another key is free.
        Assert.False(pending.TryBegin("chest:1", Guid.NewGuid(), 10));
        Assert.True(pending.TryBegin("chest:2", Guid.NewGuid(), 10));
        // Resolve hands back the key once, then null.
        Assert.Equal("chest:1", pending.Resolve(transfer));
        Assert.Null(pending.Resolve(transfer));
        // A command begun at 10 is still pending at 5009 and times out at 5010, so the limit is
        // 5000 ms.
        Assert.True(pending.IsPending("chest:2", 5009));
        Assert.False(pending.IsPending("chest:2", 5010));
    }
}
