/*
 * Checks how claim contexts read a homestead region snapshot at a tile. The tile may lie in the
 * player's own claim, in another claim with the role held there, in a protected area, or in
 * wilderness. Each case decides whether building and facilities are allowed. Transition then
 * compares two contexts and yields a message only when a claim edge is crossed or the role
 * changes.
 */
using Quavenia.Client;
using Quavenia.Protocol;
using Quavenia.World;

namespace Quavenia.Tests.Client;

public sealed class C6_ClaimContextTests
{
    private static readonly Guid Mine = Guid.NewGuid(), Theirs = Guid.NewGuid();

    /// <summary>
    /// Builds a snapshot with a protected landmark around the origin, the player's owned claim
    /// starting at x 100, and another claim starting at x 200 where the player holds theirRole.
    /// </summary>
    private static HomesteadRegionSnapshotMessage Snapshot(ClaimRole theirRole) => new(HandshakeProtocol.CurrentVersion, 1, 1, 32, 32, 40,
        Guid.NewGuid(), [new ProtectedWorldArea("spawn", ProtectedAreaKind.Landmark, new TileRectangle(-10, -10, 20, 20))],
        [new(Mine, new TileRectangle(100, 0, 10, 10), 3, 4, ClaimRole.Owner), new(Theirs, new TileRectangle(200, 0, 10, 10), 1, 1, theirRole)], []);

    [Theory]
    [InlineData(105, ClaimRole.Member, ClaimStanding.Owner, true, true)]
    [InlineData(205, ClaimRole.Builder, ClaimStanding.Builder, true, true)]
    [InlineData(205, ClaimRole.Member, ClaimStanding.Member, false, true)]
    [InlineData(205, ClaimRole.Visitor, ClaimStanding.Visitor, false, false)]
    [InlineData(0, ClaimRole.Member, ClaimStanding.Protected, false, true)]
    [InlineData(50, ClaimRole.Member, ClaimStanding.Wilderness, true, true)]
    public void C6_ClaimContexts_PredictWhoseRulesHold(long x, ClaimRole theirRole, ClaimStanding standing, bool build, bool facilities)
    {
        // For example, x 205 with role Member gives standing Member, which allows facilities but
        // not building.
        var context = ClaimContexts.At(Snapshot(theirRole), new WorldTileCoordinate(x, 5));
        Assert.Equal((standing, build, facilities), (context.Standing, context.CanBuild, context.CanUseFacilities));
        Assert.NotEqual("", context.Title);
    }

    [Fact]
    public void C6_ClaimContexts_AnnounceCrossingsOnly()
    {
        var snapshot = Snapshot(ClaimRole.Member);
        ClaimContext At(long x) => ClaimContexts.At(snapshot, new WorldTileCoordinate(x, 5));
        // A null snapshot gives an Unknown standing rather than throwing.
        Assert.Equal(ClaimStanding.Unknown, ClaimContexts.At(null!, new WorldTileCoordinate(105, 5)).Standing);
        // Starting from a context with no position announces nothing.
        Assert.Null(ClaimContexts.Transition(ClaimContexts.At(snapshot, null), At(105)));
        Assert.Equal("Entered your claim.", ClaimContexts.Transition(At(50), At(105)));
        Assert.Equal("Entered a claim as Member.", ClaimContexts.Transition(At(50), At(205)));
        Assert.Equal("Left the claim.", ClaimContexts.Transition(At(205), At(50)));
        // Moving from wilderness into the protected area is not a claim crossing, so it yields
        // null.
        Assert.Null(ClaimContexts.Transition(At(50), At(0)));
        // On the same tile, a changed role announces the new role.
        Assert.Equal("Your role here is now Builder.", ClaimContexts.Transition(At(205),
            ClaimContexts.At(Snapshot(ClaimRole.Builder), new WorldTileCoordinate(205, 5))));
    }
}
