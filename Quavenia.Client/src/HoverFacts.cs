/*
 * Builds the cursor's view of one tile from client-side state: the terrain tile, any layer-1
 * entity, a tree, chests and the claim there, plus what the held item could do. A placement reason
 * is found first, then claim reasons fill it only while it is still empty, and everything is
 * packed into one record.
 */
using Quavenia.Protocol;
using Quavenia.Simulation;
using Quavenia.World;

namespace Quavenia.Client;

/// <summary>Facts the screen gathers about the tile under the cursor.</summary>
public readonly record struct HoverFacts(
    bool OverUi, int PickaxePower, bool Axe, bool Hammer, bool Placeable, bool Weapon, bool Bucket,
    bool InRange, string TargetName, bool TerrainSolid, int RequiredPickaxePower,
    bool Breakable, bool BuildingHere, bool BackWallHere, bool TreeHere, string InteractableName,
    string? PlacementRejection, bool Protected, bool ClaimDenied)
{
    /// <summary>
    /// Gathers the facts from what the client holds: the held item (<paramref name="weapon"/> is the item that strikes),
    /// the terrain, the hut's entities and chests and the region's claims at the tile, and the player's reach. A refusal
    /// predicted here is advice; the server still decides.
    /// </summary>
    public static HoverFacts Gather(bool overUi, string held, string weapon, TerrainClientWorld? terrain, IReadOnlyList<HutEntity> entities,
        IReadOnlyList<ContainerSummaryMessage> chests, HomesteadRegionSnapshotMessage? homestead, WorldTileCoordinate tile, FixedVector2 player)
    {
        var foreground = TerrainTileKind.Air;
        // Air is the default, so with no terrain the tile counts as not solid and the block lookup
        // below describes air.
        var solid = terrain is not null && terrain.TryGetTile(tile, out foreground, out _) && foreground != TerrainTileKind.Air;
        var block = TerrainBlocks.Get(foreground);
        // Only layer-1 entities count as buildings; the first one that covers the tile is used.
        var building = entities.FirstOrDefault(e => e.Layer == 1 && e.Contains(tile.X, tile.Y));
        // The tree is looked up by column, then checked against the exact tile, so hovering beside
        // a trunk reports no tree.
        var tree = terrain is not null && HutPlacement.TreeAt(entities, terrain.Scope, tile.X) is { } standing
            && TreeRules.Occupies(standing, terrain.Scope, tile.X, tile.Y);
        var placed = HutContent.PlacedKind(held);
        var blockItem = TerrainBlocks.FromItem(held);
        var claim = ClaimContexts.At(homestead!, tile);
        // If the held item does not place an entity, or there is no terrain, the fallback still
        // blocks solid or built tiles with "tile_occupied".
        var rejection = placed is not null && terrain is not null
            ? HutPlacement.Check(placed, tile.X, tile.Y, entities, terrain.Scope, terrain.IsSolidTile, (_, _) => false)
            : solid || building is not null ? "tile_occupied" : null;
        // Each ??= keeps an earlier reason, so placement reasons win over claim reasons. A chest
        // needs a non-empty claim id.
        if (placed == "chest" && claim.ClaimId == Guid.Empty) rejection ??= "chest_requires_claim";
        // An Unknown standing adds no reason. A Protected one gives "protected_area" whenever
        // building is not allowed.
        if (!claim.CanBuild && claim.Standing != ClaimStanding.Unknown)
            rejection ??= claim.Standing == ClaimStanding.Protected ? "protected_area" : "claim_permission_denied";
        // The target name tries the placed item, then the block item, the building, a tree and
        // finally the terrain block.
        return new HoverFacts(overUi, HutContent.PickaxePower(held), HutContent.AxeDamage(held) > 0, HutContent.IsHammer(held),
            placed is not null || blockItem is not null, held == weapon, held is "bucket" or "water_bucket" or "lava_bucket",
            TerrainWorldService.IsWithinInteractionRange(tile, player.XMicroPixels, player.YMicroPixels),
            placed is not null ? ItemIcons.Name(placed) : blockItem is { } kind ? TerrainBlocks.Get(kind).Name
                : building is not null ? ItemIcons.Name(building.Kind) : tree ? "Tree" : block.Name,
            solid, block.RequiredPickaxePower, TerrainTileRules.IsMineable(foreground), building is not null,
            entities.Any(e => e.Kind == "wood_wall" && e.Contains(tile.X, tile.Y)), tree,
            chests.Any(c => c.Position == tile) ? "Chest" : null!, rejection,
            claim.Standing == ClaimStanding.Protected, claim.ClaimId != Guid.Empty && !claim.CanBuild);
    }
}
