/*
 * Checks how interaction hints turn a HoverFacts record into a cursor mode, a validity flag, a
 * refusal reason and a label. HoverFacts.Gather builds that record from a client terrain world,
 * the homestead snapshot, nearby chests, the held item and the player's position. The terrain
 * world here is filled from a terrain service's interest snapshots. The hint tests vary one
 * baseline record with with-expressions.
 */
using Quavenia.Client;
using Quavenia.Protocol;
using Quavenia.Simulation;
using Quavenia.Tests.World;
using Quavenia.World;

namespace Quavenia.Tests.Client;

public sealed class C8_InteractionHintTests
{
    /// <summary>
    /// The baseline is a pickaxe of power 2 over breakable stone in range, which needs power 1,
    /// with no claim or protection in the way.
    /// </summary>
    private static readonly HoverFacts Pickaxe = new(
        OverUi: false, PickaxePower: 2, Axe: false, Hammer: false, Placeable: false, Weapon: false, Bucket: false,
        InRange: true, TargetName: "Stone", TerrainSolid: true, RequiredPickaxePower: 1, Breakable: true, BuildingHere: false,
        BackWallHere: false, TreeHere: false, InteractableName: null!, PlacementRejection: null, Protected: false, ClaimDenied: false);

    [Fact]
    public void C8_InteractionHints_NameTheVerbForWhatIsHeld()
    {
        Assert.Equal(new HoverHint(CursorMode.Mine, true, true, null, "Mine Stone"), InteractionHints.Resolve(Pickaxe));
        // Over UI there is no hint at all.
        Assert.Equal(HoverHint.None, InteractionHints.Resolve(Pickaxe with { OverUi = true }));
        Assert.Equal(CursorMode.Attack, InteractionHints.Resolve(Pickaxe with { Weapon = true }).Mode);
        // An interactable name takes the label over mining, with the {interact} placeholder in
        // front.
        Assert.Equal("{interact} Open Chest", InteractionHints.Resolve(Pickaxe with { InteractableName = "Chest" }).Label);
        // Holding an axe over stone gives no hint.
        Assert.Equal(HoverHint.None, InteractionHints.Resolve(Pickaxe with { PickaxePower = 0, Axe = true }));
        // A placement rejection keeps the place mode and label but marks the hint invalid with
        // that reason.
        var place = InteractionHints.Resolve(Pickaxe with { PickaxePower = 0, Placeable = true, TargetName = "Door", PlacementRejection = "tile_occupied" });
        Assert.Equal((CursorMode.Place, false, "tile_occupied", "Place Door"), (place.Mode, place.Valid, place.Reason, place.Label));
    }

    [Theory]
    [InlineData(3, true, false, false, "pickaxe_too_weak")] // the first refusal is kept over out_of_range
    [InlineData(1, false, true, true, "out_of_range")]
    [InlineData(1, true, true, true, "protected_area")]
    [InlineData(1, true, false, true, "claim_permission_denied")]
    public void C8_InteractionHints_KeepTheFirstRefusal(int required, bool inRange, bool protectedArea, bool claimDenied, string reason)
    {
        // From the rows: being out of range is kept over a protected area, and a protected area is
        // kept over a claim denial.
        var hint = InteractionHints.Resolve(Pickaxe with
        {
            RequiredPickaxePower = required, InRange = inRange, Protected = protectedArea, ClaimDenied = claimDenied,
        });
        Assert.Equal((false, reason), (hint.Valid, hint.Reason));
        // Explain returns wording other than the bare code with its underscores turned to spaces.
        Assert.NotEqual(reason.Replace('_', ' '), InteractionHints.Explain(reason));
    }

    [Fact]
    public void C8_HoverFacts_AreGatheredFromTheTerrainClaimsAndHeldItem()
    {
        var scope = TerrainTests.Small;
        var server = new TerrainWorldService(scope);
        server.RegisterSession("s1");
        // StandPoint gives the player position in the small scope for x -20.
        var (x, y) = RegionPassageCatalog.StandPoint(scope, -20);
        var interest = server.UpdateInterest("s1", x, y, new ChunkCoordinate(-1, 0));
        var terrain = new TerrainClientWorld(scope);
        // The client world is centred on the same chunk the interest was requested for before the
        // snapshots are applied.
        terrain.SetInterest(interest.Center);
        foreach (var snapshot in interest.Snapshots) terrain.ApplySnapshot(snapshot);
        var tile = new WorldTileCoordinate(-20, 0);
        // Tile (-20, 0) must hold ground, because the mining hint names that block.
        Assert.True(terrain.TryGetTile(tile, out var ground, out _));
        // Gathers facts with the pointer off UI and the given held item, with ironblade passed
        // alongside. The player stands at the stand point shifted by playerX.
        HoverHint Hint(string held, HomesteadRegionSnapshotMessage? home = null, long playerX = 0, ContainerSummaryMessage[]? chests = null) =>
            InteractionHints.Resolve(HoverFacts.Gather(false, held, "ironblade", terrain, [], chests ?? [], home, tile, new FixedVector2(x + playerX, y)));

        Assert.Equal(new HoverHint(CursorMode.Mine, true, true, null, $"Mine {TerrainBlocks.Get(ground).Name}"), Hint("copper_pickaxe"));
        // A large x offset puts the tile out of range.
        Assert.Equal("out_of_range", Hint("copper_pickaxe", playerX: 200_000_000).Reason);
        // Dirt held over solid ground is refused as occupied but still labelled for placing.
        Assert.Equal((false, "tile_occupied", "Place Dirt"), (Hint("dirt").Valid, Hint("dirt").Reason, Hint("dirt").Label));
        // A visitor claim covers the tile and the landmark lies far away, so the mining refusal
        // comes from the claim.
        var visitor = new HomesteadRegionSnapshotMessage(HandshakeProtocol.CurrentVersion, 1, 1, 32, 32, 40, Guid.NewGuid(),
            [new ProtectedWorldArea("spawn", ProtectedAreaKind.Landmark, new TileRectangle(500, 0, 5, 5))],
            [new(Guid.NewGuid(), new TileRectangle(-25, -5, 10, 10), 1, 1, ClaimRole.Visitor)], []);
        Assert.Equal("claim_permission_denied", Hint("copper_pickaxe", visitor).Reason);
        var chest = new ContainerSummaryMessage(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), tile, 40, 1, true, true, []);
        // With an empty hand, a chest on the hovered tile offers to be opened.
        Assert.Equal("{interact} Open Chest", Hint("", chests: [chest]).Label);
    }
}
