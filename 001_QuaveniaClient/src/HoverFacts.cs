namespace Quavenia.Client;

/// <summary>Facts the screen gathers about the tile under the cursor.</summary>
public readonly record struct HoverFacts(
    bool OverUi, int PickaxePower, bool Axe, bool Hammer, bool Placeable, bool Weapon, bool Bucket,
    bool InRange, string TargetName, bool TerrainSolid, int RequiredPickaxePower,
    bool Breakable, bool BuildingHere, bool BackWallHere, bool TreeHere, string InteractableName,
    string? PlacementRejection, bool Protected, bool ClaimDenied);
