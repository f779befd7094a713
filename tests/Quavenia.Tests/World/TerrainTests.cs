/*
 * Tests for the terrain world service: mining and placing dirt, replay by operation id, each
 * rejection code, dirty tracking with and without storage, two services sharing one store, claim
 * roles, and adopting a pre-generated world. Standing builds a service whose session "s1" already
 * stands at a column and is subscribed to its chunk, and Command builds an action with a fresh
 * operation id unless one is given. Each test builds its own services, so no service state carries
 * between tests.
 */
using Quavenia.World;

namespace Quavenia.Tests.World;

public class TerrainTests
{
    /// <summary>
    /// The scope used by every service here except the adoption test, which builds its own hub
    /// scope.
    /// </summary>
    internal static readonly WorldScope Small = new("drowned_reach", "dev_region_2", 7, 2);
    /// <summary>
    /// Generated once, so the two services in the shared-storage test act for the same character.
    /// </summary>
    static readonly Guid Character = Guid.NewGuid();

    /// <summary>A service with one session standing on the flat Hearthwell ground at column -20, subscribed to its chunks.</summary>
    static (TerrainWorldService Service, long X, long Y) Standing(ITerrainPersistence? store = null, int capacity = 32, HomesteadWorldService? homestead = null, long column = -20, Guid character = default)
    {
        var service = new TerrainWorldService(Small, capacity, store, homestead);
        service.RegisterSession("s1", characterId: character);
        var (x, y) = RegionPassageCatalog.StandPoint(Small, column);
        // The interest update must be accepted here, so a test that fails on this line failed
        // during setup, not in the action it checks.
        Assert.True(service.UpdateInterest("s1", x, y, new WorldTileCoordinate(column, 0).Chunk).Accepted);
        return (service, x, y);
    }

    /// <summary>
    /// A fresh operation id per call keeps two commands from ever replaying each other; revision is
    /// the chunk revision the caller claims to have seen.
    /// </summary>
    static TerrainActionCommand Command(TerrainActionKind kind, long x, long y, long revision, Guid? operation = null) =>
        new(operation ?? Guid.NewGuid(), kind, new WorldTileCoordinate(x, y), revision);

    [Fact]
    public void W3_TerrainActionsDigPlaceAndReplayByOperation()
    {
        var (service, x, y) = Standing();
        // Observed revision 0 matches a freshly generated chunk, which starts at revision 0.
        var dig = Command(TerrainActionKind.Mine, -20, 0, 0);
        var mined = service.ExecuteAction("s1", x, y, dig, 1_000);
        Assert.True(mined.Result.Accepted);
        Assert.Equal((TerrainTileKind?)TerrainTileKind.Dirt, mined.Result.Reward);
        Assert.Equal((11, 0L, 1L, TerrainTileKind.Air), (mined.Result.DirtCount, mined.Delta!.PreviousRevision, mined.Delta.NewRevision, mined.Delta.Foreground));
        Assert.False(service.IsSolidTile(-20, 0));
        Assert.Equal(["s1"], service.GetInterestedSessions(mined.Delta.Key));

        // The same command again is answered from the operation record, with no new delta; reusing
        // that id with a changed target is refused as a payload mismatch.
        var replay = service.ExecuteAction("s1", x, y, dig, 1_050);
        Assert.True(replay.IsReplay);
        Assert.Null(replay.Delta);
        Assert.Equal("operation_payload_mismatch", service.ExecuteAction("s1", x, y, dig with { Target = new(-21, 0) }, 2_000).Result.RejectionCode);

        // Observed revision 1 is the revision the dig produced, so placing succeeds, takes the
        // revision to 2 and spends one dirt (11 to 10).
        var placed = service.ExecuteAction("s1", x, y, Command(TerrainActionKind.PlaceDirt, -20, 0, 1), 1_100);
        Assert.True(placed.Result.Accepted);
        Assert.Equal((10, 2L), (placed.Result.DirtCount, placed.Result.Revision));
        Assert.True(service.IsSolidTile(-20, 0));
    }

    [Theory]
    [InlineData(-20, 0, 1, 1_000, "revision_conflict")]
    [InlineData(-30, 0, 0, 1_000, "out_of_range")]
    [InlineData(-20, 200, 0, 1_000, "out_of_interest")]
    [InlineData(-20, -1, 0, 1_000, "nothing_to_mine")]
    [InlineData(-21, 0, 1, 1_050, "action_cooldown")]
    [InlineData(7, 0, 0, 1_000, "terrain_protected")]
    public void W3_TerrainActionsRejectStaleFarUnsubscribedEmptyHurriedAndProtectedTiles(long tileX, long tileY, long revision, long now, string rejection)
    {
        // The protected-tile row stands at column 7 so its target is in range; every other row
        // stands at -20.
        var (service, x, y) = Standing(column: tileX == 7 ? 7 : -20);
        // Rows with a later time first mine once at 1_000, which moves the revision to 1 and
        // starts the cooldown the 1_050 row runs into.
        if (now != 1_000) Assert.True(service.ExecuteAction("s1", x, y, Command(TerrainActionKind.Mine, -20, 0, 0), 1_000).Result.Accepted);
        var result = service.ExecuteAction("s1", x, y, Command(TerrainActionKind.Mine, tileX, tileY, revision), now);
        Assert.Equal(rejection, result.Result.RejectionCode);
        Assert.Null(result.Delta);
    }

    [Fact]
    public void W3_DurableEditLeavesTheChunkCleanSoTheCacheCanMoveOn()
    {
        // With room for one chunk, an edited chunk that stayed dirty would refuse every later load.
        var (service, x, y) = Standing(new MemoryTerrainStore(), capacity: 1, character: Character);
        // Capacity 1 leaves room for just the current chunk, so the interest move below only
        // succeeds if the dig left it clean.
        Assert.True(service.ExecuteAction("s1", x, y, Command(TerrainActionKind.Mine, -20, 0, 0), 1_000).Result.Accepted);
        Assert.Equal(0, service.ChunkCache.DirtyCount);
        var interest = service.UpdateInterest("s1", x, y, new ChunkCoordinate(-1, 0));
        Assert.True(interest.Accepted, interest.RejectionCode);
        // Index 44 is row 0, column 44 in row-major order, the cell emptied by the dig at column
        // -20.
        Assert.Equal(TerrainTileKind.Air, (TerrainTileKind)interest.Snapshots[4].Foreground[44]);

        // Without storage the edit stays unsaved, and an authoritative delta for another cell keeps it so.
        var (unsaved, _, _) = Standing();
        var (authority, _, _) = Standing();
        Assert.True(unsaved.ExecuteAction("s1", x, y, Command(TerrainActionKind.Mine, -20, 0, 0), 1_000).Result.Accepted);
        Assert.True(authority.ExecuteAction("s1", x, y, Command(TerrainActionKind.Mine, -20, 0, 0), 1_000).Result.Accepted);
        // Authority mines -20 (0 to 1) then -21 (1 to 2), so this delta expects revision 1, which
        // the unsaved service also reached with its own dig.
        var delta = authority.ExecuteAction("s1", x, y, Command(TerrainActionKind.Mine, -21, 0, 1), 1_100).Delta!;
        Assert.True(unsaved.ChunkCache.TryGet(delta.Key, out var chunk));
        Assert.Equal(TerrainDeltaApplyResult.Applied, chunk!.ApplyAuthoritativeDelta(delta));
        // ApplyAuthoritativeDelta never changes IsDirty, so the earlier unsaved dig still counts.
        Assert.Equal(1, unsaved.ChunkCache.DirtyCount);
    }

    [Fact]
    public void W3_SharedStorageReplaysOperationsAndRefusesStaleRevisions()
    {
        var store = new MemoryTerrainStore();
        var (first, x, y) = Standing(store, character: Character);
        var (second, _, _) = Standing(store, character: Character);
        var dig = Command(TerrainActionKind.Mine, -20, 0, 0);
        var committed = first.ExecuteAction("s1", x, y, dig, 1_000);

        // The second service finds the committed operation in the shared store and returns the
        // first service's result unchanged.
        var replayed = second.ExecuteAction("s1", x, y, dig, 1_000);
        Assert.True(replayed.IsReplay);
        Assert.Equal(committed.Result, replayed.Result);
        Assert.Equal("operation_payload_mismatch", second.ExecuteAction("s1", x, y, dig with { ObservedRevision = 1 }, 1_000).Result.RejectionCode);

        // The second node still holds revision 0; storage refuses it and the node takes the stored chunk.
        var stale = second.ExecuteAction("s1", x, y, Command(TerrainActionKind.Mine, -21, 0, 0), 1_000);
        // The store already holds revision 1, so the claim of revision 0 is refused and the result
        // reports 1.
        Assert.Equal(("revision_conflict", 1L), (stale.Result.RejectionCode, stale.Result.Revision));
        Assert.False(second.IsSolidTile(-20, 0));
        // With the stored chunk taken and 1_200 past the cooldown, observed revision 1 is
        // accepted.
        Assert.True(second.ExecuteAction("s1", x, y, Command(TerrainActionKind.Mine, -21, 0, 1), 1_200).Result.Accepted);
    }

    [Theory]
    [InlineData(ClaimRole.Owner, null)]
    [InlineData(ClaimRole.Builder, null)]
    [InlineData(ClaimRole.Member, "claim_permission_denied")]
    public void W3_ClaimRolesDecideWhoDigsInsideAClaim(ClaimRole role, string? rejection)
    {
        var owner = Guid.NewGuid();
        var actor = role == ClaimRole.Owner ? owner : Guid.NewGuid();
        var homestead = new HomesteadWorldService(Small, HomesteadConfiguration.Default, new MemoryHomesteadStore());
        // The 20-by-20 claim from column -60 spans -60 through -41, so column -45 lies inside it.
        var claim = homestead.CreateClaim(Guid.NewGuid(), owner, new TileRectangle(-60, -10, 20, 20)).Claim!;
        if (role != ClaimRole.Owner)
            Assert.True(homestead.ChangeRole(Guid.NewGuid(), owner, actor, claim.ClaimId, role, claim.PermissionRevision).Accepted);
        // The revision is read again after the role change rather than taken from the claim
        // created above.
        var revision = homestead.FindClaim(claim.ClaimId)!.PermissionRevision;
        var (service, x, y) = Standing(homestead: homestead, column: -45, character: actor);

        var dig = Command(TerrainActionKind.Mine, -45, 0, 0) with { ObservedClaimId = claim.ClaimId, ObservedPermissionRevision = revision, ObservedProtectionRevision = 1 };
        Assert.Equal(rejection, service.ExecuteAction("s1", x, y, dig, 1_000).Result.RejectionCode);
    }

    [Fact]
    public void W4_AdoptingAPreGeneratedWorldCachesEveryChunkWithStoredEdits()
    {
        var hub = new WorldScope("hub", "first_landing", 7, 4);
        var key = new ChunkKey(hub, 0, -1);
        var generated = TerrainChunk.Generate(key, new WorldGenerator(hub)).CreateSnapshot();
        var foreground = generated.Foreground.ToArray();
        // Index 63 * 64 is row 63, column 0; the stored copy at revision 1 carries this single
        // changed cell.
        foreground[63 * 64] = (byte)TerrainTileKind.Stone;
        var store = new MemoryTerrainStore();
        store.Chunks[key] = new TerrainChunkSnapshot(key, 1, foreground, generated.Background);

        var world = new PreGeneratedWorld(hub);
        var service = new TerrainWorldService(hub, 12, store);
        Assert.Equal(12, service.Adopt(world));
        Assert.Equal(12, service.ChunkCache.Count);
        // The stored edit shows up after adoption while the neighbouring tile keeps its generated
        // content.
        Assert.True(service.IsSolidTile(0, -1));
        Assert.False(service.IsSolidTile(1, -1));
        // Terrain can be taken from a pre-generated world only once, and Adopt has already taken
        // it.
        Assert.Throws<InvalidOperationException>(() => world.TakeTerrain());

        // Capacity 11 cannot hold all 12 chunks, and a different seed gives a scope that no longer
        // matches the world.
        Assert.Throws<ArgumentException>(() => new TerrainWorldService(hub, 11).Adopt(new PreGeneratedWorld(hub)));
        Assert.Throws<ArgumentException>(() => new TerrainWorldService(hub with { Seed = 8 }, 12).Adopt(new PreGeneratedWorld(hub)));
        // Stored content that claims the generated revision yet differs from it is refused.
        store.Chunks[key] = new TerrainChunkSnapshot(key, 0, foreground, generated.Background);
        Assert.Throws<InvalidOperationException>(() => new TerrainWorldService(hub, 12, store).Adopt(new PreGeneratedWorld(hub)));
    }
}
