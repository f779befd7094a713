/*
 * Tests that a TerrainClientWorld cache follows the server. The server's interest update supplies
 * chunk snapshots, which the client applies and hashes to the same value as the server. Deltas
 * from mine actions then apply in revision order. The client reports a gap when a delta comes
 * early and a stale result when it repeats, and refuses deltas for chunks outside its interest.
 * Coordinates outside the world range throw.
 */
using System.Text.Json;
using Quavenia.World;

namespace Quavenia.Tests.World;

public class ClientWorldTests
{
    [Fact]
    public void W5_ClientCacheFollowsServerSnapshotsAndDeltas()
    {
        var scope = TerrainTests.Small;
        var server = new TerrainWorldService(scope);
        server.RegisterSession("s1");
        // The stand point gives a spot near tile column -20, from which the two mines below are
        // made.
        var (x, y) = RegionPassageCatalog.StandPoint(scope, -20);
        var interest = server.UpdateInterest("s1", x, y, new ChunkCoordinate(-1, 0));
        var client = new TerrainClientWorld(scope);
        // SetInterest returns the nine chunks that the new center requires.
        Assert.Equal(9, client.SetInterest(interest.Center).Count);
        foreach (var snapshot in interest.Snapshots) Assert.Equal(TerrainClientUpdateResult.Applied, client.ApplySnapshot(snapshot));
        // After all snapshots are applied, the client's hash matches one computed from the
        // snapshots alone.
        Assert.Equal(TerrainClientWorld.ComputeWorldHash(interest.Snapshots), client.ComputeInterestHash());

        var first = server.ExecuteAction("s1", x, y, new(Guid.NewGuid(), TerrainActionKind.Mine, new(-20, 0), 0), 1_000).Delta!;
        var second = server.ExecuteAction("s1", x, y, new(Guid.NewGuid(), TerrainActionKind.Mine, new(-21, 0), 1), 1_100).Delta!;
        // The second delta arrives before the first, so the client refuses it as a revision gap
        // and does not apply it.
        Assert.Equal(TerrainClientUpdateResult.RevisionGap, client.ApplyDelta(second));
        // A delta that crossed the wire as JSON still names the same chunk of the same scope.
        var received = JsonSerializer.Deserialize<TerrainChunkDelta>(JsonSerializer.Serialize(first))!;
        Assert.Equal(TerrainClientUpdateResult.Applied, client.ApplyDelta(received));
        // The first delta is refused as stale once its JSON copy has been applied.
        Assert.Equal(TerrainClientUpdateResult.Stale, client.ApplyDelta(first));
        Assert.Equal(TerrainClientUpdateResult.Applied, client.ApplyDelta(second));
        Assert.True(client.TryGetTile(new(-21, 0), out var foreground, out _));
        Assert.Equal(TerrainTileKind.Air, foreground);
        // Both mined tiles are now air, and tile (-20, 0) is no longer solid.
        Assert.False(client.IsSolidTile(-20, 0));

        // The same delta, keyed to another region's scope, is refused.
        Assert.Equal(TerrainClientUpdateResult.OutOfInterest, client.ApplyDelta(first with { Key = new ChunkKey(scope with { RegionId = "first_landing" }, -1, 0) }));
        // Moving the interest away drops the cached chunks, so the old delta and tile lookups
        // fail.
        client.SetInterest(new ChunkCoordinate(5, 0));
        Assert.Equal(TerrainClientUpdateResult.OutOfInterest, client.ApplyDelta(first));
        Assert.False(client.TryGetTile(new(-20, 0), out _, out _));
    }

    [Fact]
    public void W5_CoordinatesOutsideTheWorldRangeAreRefused()
    {
        var client = new TerrainClientWorld(TerrainTests.Small);
        Assert.Throws<ArgumentOutOfRangeException>(() => client.IsSolidTile(long.MinValue, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => client.SetInterest(new ChunkCoordinate(ChunkCoordinate.Maximum, 0)));
    }
}
