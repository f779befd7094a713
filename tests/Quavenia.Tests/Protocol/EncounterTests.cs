/*
 * Checks that mine and boss encounter messages pass through Wire.Trip unchanged and that their
 * constructors refuse impossible states. Shared fixtures supply one telegraph, one boss view, and
 * a mine snapshot whose guardian health and second player id can be varied.
 */
using Quavenia.Protocol;

namespace Quavenia.Tests.Protocol;

public class EncounterTests
{
    static readonly MineTelegraphMessage Slam = new("guardian", "slam", 1, 40, 0, 30, 0, 8, -1, 100, 110, 112, "p1");

    static readonly BossView Golem = new("boss_golem_1", "golem", "Stone Golem", "mini", "Telegraph", "phase_1", "slam", "circle", 90, 30, 6,
        40, 0, -1, 64, 0, 0, 0, 0, 0, [new BossPoint(1, 2)], 75, "dusk", 80, 3, "", "p1");

    /// <summary>
    /// Guardian health defaults to 300 against the 400 that follows it, and the snapshot gives six
    /// ability slots with only slot 1 filled.
    /// </summary>
    static MineSnapshotMessage Snapshot(int guardianHealth = 300, string secondPlayer = "p2") => new(Wire.V, Guid.NewGuid(), "p1", 120, 1, 0, 2,
        guardianHealth, 400, 60, false, 3, 10, [new("p1", 1, 20, 90, 100, true, true, false, 5), new(secondPlayer, 3, 40, 60, 80, true, true, true, 0)],
        [new("goblin_1", 120, 10, 30)], Slam, Slam, [new("p1", "guardian", "slam", 12, false, 112)],
        new MineSelfMessage([.. Enumerable.Range(1, 6).Select(s => new MineSlotMessage(s, s == 1 ? "shield_bash" : null!, s == 1 ? "Shield Bash" : null!, 0, true, s == 1))], 50, 10, 30, 0));

    [Fact]
    public void P10_MineAndBossStatesCrossTheWireIntact()
    {
        var mine = Wire.Trip(Snapshot());
        Assert.Equal((Slam, "shield_bash", 2), (mine.Telegraph, mine.Self!.Slots[0].AbilityId, mine.Players.Count));

        var bosses = Wire.Trip(new BossStateMessage(Wire.V, 90, [Golem]));
        // Record equality compares the RainPoints collection by reference, so the trip's own
        // collection is copied into Golem before the rest is compared.
        Assert.Equal(Golem with { RainPoints = bosses.Bosses[0].RainPoints }, bosses.Bosses[0]);
        var input = Wire.Trip(new MineInputRequest(Wire.V, 1, -1, true, false, false, 6, "goblin_1"));
        Assert.Equal((-1, (byte)6, "goblin_1"), (input.MoveX, input.Slot, input.TargetId));
    }

    [Fact]
    public void P10_ImpossibleMineAndBossStatesAreRefused()
    {
        // Guardian health 401 over the 400 and a repeated player id p1 are refused; so are a
        // telegraph whose last three numbers run 10, 12, 11, slot 7 beyond the six slots, and a
        // minor below MinimumMinor.
        Assert.Throws<ArgumentException>(() => Snapshot(guardianHealth: 401));
        Assert.Throws<ArgumentException>(() => Snapshot(secondPlayer: "p1"));
        Assert.Throws<ArgumentException>(() => new MineTelegraphMessage("g", "slam", 1, 0, 0, 1, 1, 1, 0, 10, 12, 11, null));
        Assert.Throws<ArgumentException>(() => new MineInputRequest(Wire.V, 1, 0, false, false, false, 7, null));
        Assert.Throws<ArgumentException>(() => new MineInputRequest(new ProtocolVersion(1, MineProtocol.MinimumMinor - 1), 1, 0, false, false, false, 1, null));
        // Sleeping as the state, giant as the kind and 0 as the facing are each refused.
        Assert.Throws<ArgumentException>(() => new BossStateMessage(Wire.V, 90, [Golem with { State = "Sleeping" }]));
        Assert.Throws<ArgumentException>(() => new BossStateMessage(Wire.V, 90, [Golem with { Kind = "giant" }]));
        Assert.Throws<ArgumentException>(() => new BossStateMessage(Wire.V, 90, [Golem with { Facing = 0 }]));
    }
}
