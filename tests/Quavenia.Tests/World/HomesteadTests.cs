/*
 * Tests homestead claims. Claimed creates one claim, then reloads it through a new service over
 * the same memory store, so later checks see the persisted claim. Other tests cover role changes
 * guarded by permission revision, claim size and placement limits, and terrain authorisation
 * against the claim and protection the caller observed. They also cover the role action table and
 * protected areas read from a configuration document.
 */
using Quavenia.World;

namespace Quavenia.Tests.World;

public class HomesteadTests
{
    static readonly Guid Owner = Guid.NewGuid();

    static (HomesteadWorldService Service, HomesteadClaim Claim) Claimed()
    {
        var store = new MemoryHomesteadStore();
        var service = new HomesteadWorldService(TerrainTests.Small, HomesteadConfiguration.Default, store);
        // The claim covers x from -60 to -41 and y from -10 to 9.
        var created = service.CreateClaim(Guid.NewGuid(), Owner, new TileRectangle(-60, -10, 20, 20));
        Assert.True(created.Accepted);
        var reloaded = new HomesteadWorldService(TerrainTests.Small, HomesteadConfiguration.Default, store);
        // Load must run before the reloaded service can see the stored claim.
        reloaded.Load();
        return (reloaded, Assert.Single(reloaded.ReadClaims()));
    }

    [Fact]
    public void W6_ClaimsAreCreatedGrantedAndGuardedByPermissionRevision()
    {
        var (service, claim) = Claimed();
        // Tile -41 is the claim's last column, and tile -40 lies just outside it.
        Assert.Equal(claim, service.FindClaimAt(new WorldTileCoordinate(-41, 9)));
        Assert.Null(service.FindClaimAt(new WorldTileCoordinate(-40, 9)));
        var builder = Guid.NewGuid();

        // Someone other than the owner cannot change roles.
        Assert.Equal("claim_owner_required", service.ChangeRole(Guid.NewGuid(), builder, builder, claim.ClaimId, ClaimRole.Builder, 1).RejectionCode);
        // The owner role cannot be granted through a role change.
        Assert.Equal("claim_role_invalid", service.ChangeRole(Guid.NewGuid(), Owner, builder, claim.ClaimId, ClaimRole.Owner, 1).RejectionCode);
        Assert.True(service.ChangeRole(Guid.NewGuid(), Owner, builder, claim.ClaimId, ClaimRole.Builder, 1).Accepted);
        // The accepted change advanced the revision, so a second change sent at revision 1
        // conflicts.
        Assert.Equal("permission_revision_conflict", service.ChangeRole(Guid.NewGuid(), Owner, builder, claim.ClaimId, null, 1).RejectionCode);
        Assert.Equal(ClaimRole.Builder, service.FindClaim(claim.ClaimId)!.RoleFor(builder));
        // A character with no grant is treated as a visitor.
        Assert.Equal(ClaimRole.Visitor, service.FindClaim(claim.ClaimId)!.RoleFor(Guid.NewGuid()));
    }

    [Theory]
    [InlineData(-16, -10, 20, 20, "claim_intersects_protected_area")]
    [InlineData(-200, -10, 33, 20, "claim_size_exceeded")]
    [InlineData(-200, 120, 20, 20, "claim_vertical_range_invalid")]
    public void W6_ClaimsStayOffProtectedGroundAndWithinTheirLimits(long x, long y, int width, int height, string rejection)
    {
        var service = new HomesteadWorldService(TerrainTests.Small, HomesteadConfiguration.Default, new MemoryHomesteadStore());
        Assert.Equal(rejection, service.CreateClaim(Guid.NewGuid(), Owner, new TileRectangle(x, y, width, height)).RejectionCode);
    }

    [Theory]
    [InlineData(-45, true, 1L, null)]
    [InlineData(-45, true, null, "protection_revision_conflict")]
    [InlineData(-45, false, 1L, "permission_revision_conflict")]
    [InlineData(-10, false, 1L, "terrain_protected")]
    [InlineData(-100, true, 1L, "claim_snapshot_stale")]
    [InlineData(-100, false, 1L, null)]
    public void W6_TerrainIsAuthorisedAgainstTheObservedClaimAndProtection(long x, bool observesClaim, long? protection, string? rejection)
    {
        // x -45 lies inside the claim, -100 lies outside it, and -10 lies on protected ground. A
        // null protection revision counts as a conflict. Naming a claim where there is none is
        // stale. Outside any claim, with no claim observed, the edit is allowed.
        var (service, claim) = Claimed();
        var decision = service.AuthorizeTerrain(Owner, new WorldTileCoordinate(x, 0), ClaimAction.EditTerrain,
            observesClaim ? claim.ClaimId : null, observesClaim ? claim.PermissionRevision : null, protection);
        Assert.Equal(rejection, decision.RejectionCode);
    }

    [Theory]
    [InlineData(ClaimRole.Builder, ClaimAction.ManageAcl, false)]
    [InlineData(ClaimRole.Member, ClaimAction.Harvest, true)]
    [InlineData(ClaimRole.Member, ClaimAction.UseBlueprint, false)]
    [InlineData(ClaimRole.Visitor, ClaimAction.UseFacility, true)]
    [InlineData(ClaimRole.Visitor, ClaimAction.Harvest, false)]
    public void W6_EachRoleHoldsItsOwnListOfActions(ClaimRole role, ClaimAction action, bool allowed) =>
        Assert.Equal(allowed, ClaimAccessRules.Allows(role, action));

    [Fact]
    public void W6_TheHubEntryPlatformIsProtectedAndReadFromItsDocument()
    {
        // With the hub configuration, a claim at the origin overlaps the protected entry platform.
        var hub = new HomesteadWorldService(new WorldScope("hub", "first_landing", 7, 4), HomesteadConfiguration.Hub, new MemoryHomesteadStore());
        Assert.Equal("claim_intersects_protected_area", hub.CreateClaim(Guid.NewGuid(), Owner, new TileRectangle(0, 0, 8, 8)).RejectionCode);
        // A document with a single protected area must read back as an entry platform kind.
        var configuration = HomesteadConfiguration.Deserialize("""
            { "version": 1, "protectionRevision": 2, "defaultClaimWidthTiles": 8, "defaultClaimHeightTiles": 8,
              "maximumClaimWidthTiles": 8, "maximumClaimHeightTiles": 8, "maximumClaimAreaTiles": 64,
              "maximumClaimsPerCharacter": 1, "maximumTotalClaimAreaTilesPerCharacter": 64, "maximumClaimsPerRegion": 4,
              "minimumClaimY": -8, "maximumClaimBottomExclusive": 8, "maximumContainersPerClaim": 1,
              "defaultContainerCapacitySlots": 8, "maximumContainerCapacitySlots": 8,
              "protectedAreas": [ { "id": "landing", "kind": "entryPlatform", "bounds": { "x": 0, "y": 0, "width": 4, "height": 1 } } ] }
            """);
        Assert.Equal(ProtectedAreaKind.EntryPlatform, Assert.Single(configuration.ProtectedAreas).Kind);
    }
}
