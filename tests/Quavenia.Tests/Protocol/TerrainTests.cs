/*
 * Checks that terrain snapshots, deltas, mine actions and interest requests survive a wire trip
 * and convert back to equal domain values. It also checks that terrain, interest, claim-role and
 * homestead messages refuse what their rules forbid, down to two claims overlapping by a single
 * column.
 */
using Quavenia.Protocol;
using Quavenia.World;

namespace Quavenia.Tests.Protocol;

public class TerrainTests
{
    /// <summary>
    /// Uses negative chunk coordinates so sign handling is covered on every trip.
    /// </summary>
    static readonly ChunkKey Key = new(new WorldScope("home", "dev_region_2", 7, 3), -2, 5);

    [Fact]
    public void P7_TerrainSnapshotsDeltasActionsAndInterestCrossTheWireIntact()
    {
        var foreground = new byte[4096];
        foreground[70] = (byte)TerrainTileKind.Stone;
        var snapshot = new TerrainChunkSnapshot(Key, 41, foreground, new byte[4096]);
        var delta = new TerrainChunkDelta(Key, 41, 42, 6, 1, TerrainTileKind.Air, TerrainTileKind.Air, Guid.NewGuid(), "session_1");
        // The action observes terrain revision 41 and protection revision 3. The other optional
        // fields are left unset and must come back as nulls in the command.
        var action = new TerrainActionRequest(Wire.V, Guid.NewGuid(), TerrainActionKind.Mine, new WorldTileCoordinate(-122, 321), 41, observedProtectionRevision: 3);

        var received = Wire.Trip(TerrainChunkSnapshotMessage.From(Wire.V, snapshot)).ToDomainSnapshot();
        // The content hash must survive the trip unchanged, along with the key.
        Assert.Equal((Key, snapshot.ContentHash), (received.Key, received.ContentHash));
        Assert.Equal(foreground, received.Foreground);
        Assert.Equal(delta, Wire.Trip(TerrainDeltaMessage.From(Wire.V, delta)).ToDomainDelta());
        Assert.Equal(new TerrainActionCommand(action.OperationId, TerrainActionKind.Mine, new(-122, 321), 41, null, null, 3), Wire.Trip(action).ToDomainCommand());
        var interest = Wire.Trip(new WorldInterestRequest(Wire.V, Guid.NewGuid(), Key.Coordinate, 1));
        Assert.True(Wire.Trip(new WorldInterestResponse(Wire.V, interest.RequestId, true, null, interest.Center, 1, 9)).Accepted);
    }

    [Fact]
    public void P7_TerrainAndHomesteadMessagesRefuseWhatTheirRulesForbid()
    {
        // A delta going from revision 41 straight to 43 is refused.
        Assert.Throws<ArgumentException>(() => new TerrainDeltaMessage(Wire.V, Key, 41, 43, 0, 0, TerrainTileKind.Air, TerrainTileKind.Air, Guid.NewGuid(), "s"));
        // A mine action claiming revision 0 is refused. So is one that adds a Guid and a
        // protection revision of 1.
        Assert.Throws<ArgumentException>(() => new TerrainActionRequest(Wire.V, Guid.NewGuid(), TerrainActionKind.Mine, new(0, 0), 0));
        Assert.Throws<ArgumentException>(() => new TerrainActionRequest(Wire.V, Guid.NewGuid(), TerrainActionKind.Mine, new(0, 0), 0, Guid.NewGuid(), null, 1));
        // Radius 2 must raise exactly ArgumentOutOfRangeException, since Assert.Throws does not
        // accept subclasses as a match.
        Assert.Throws<ArgumentOutOfRangeException>(() => new WorldInterestRequest(Wire.V, Guid.NewGuid(), Key.Coordinate, 2));
        // An accepted response may not carry a reason, and a refused one needs a reason that is
        // not blank.
        Assert.Throws<ArgumentException>(() => new WorldInterestResponse(Wire.V, Guid.NewGuid(), true, "busy", Key.Coordinate, 1, 9));
        Assert.Throws<ArgumentException>(() => new WorldInterestResponse(Wire.V, Guid.NewGuid(), false, " ", Key.Coordinate, 1, 0));
        // Changing a claim role to Owner is refused.
        Assert.Throws<ArgumentException>(() => new ChangeClaimRoleRequest(Wire.V, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), ClaimRole.Owner, 0));

        var area = new ProtectedWorldArea("spawn", ProtectedAreaKind.Landmark, new TileRectangle(0, 0, 8, 8));
        HomesteadClaimSummaryMessage Claim(long x) => new(Guid.NewGuid(), new TileRectangle(x, 0, 16, 16), 0, 0, ClaimRole.Owner);
        HomesteadRegionSnapshotMessage Snapshot(params HomesteadClaimSummaryMessage[] claims) => new(Wire.V, 1, 1, 16, 16, 8, Guid.NewGuid(), [area], claims, []);
        // Claims 16 tiles wide at x 100 and x 116 cover columns 100 to 115 and 116 to 131, so they
        // touch but do not overlap.
        Assert.Equal(2, Wire.Trip(Snapshot(Claim(100), Claim(116))).Claims.Count);
        // Moving the second claim to x 115 makes it share column 115 with the first, and the
        // snapshot is refused.
        Assert.Throws<ArgumentException>(() => Snapshot(Claim(100), Claim(115)));
    }
}
