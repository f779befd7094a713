/*
 * Declares the codes and persistence contracts for terrain editing and homestead claims: tile
 * kinds, action kinds, liquids, client update outcomes and durable-operation lookup statuses. Two
 * interfaces declare the storage calls that terrain actions and claims go through.
 */
namespace Quavenia.World;

/// <summary>
/// Terrain tile types with stable numeric codes; do not reorder existing members.
/// </summary>
public enum TerrainTileKind : byte
{
    /// <summary>
    /// Air is 0, the type's default, so a freshly allocated tile array reads as all air.
    /// </summary>
    Air = 0,
    Grass = 1,
    Dirt = 2,
    Stone = 3,
    IronOre = 4,
    Bedrock = 5,
    Wood = 6,
    WoodWall = 7,
    DirtWall = 8,
    StoneWall = 9,
    Sand = 10,
    Sandstone = 11,
    Snow = 12,
    Ice = 13,
    Mud = 14,
    MireGrass = 15,
    Clay = 16,
    Slate = 17,
    Basalt = 18,
    Gravel = 19,
    CopperOre = 20,
    Coal = 21,
    SilverOre = 22,
    DeepCrystal = 23,
    SandstoneWall = 24,
    SnowWall = 25,
    MudWall = 26,
    SlateWall = 27,
    BasaltWall = 28,
    Obsidian = 29,
    StoneBrick = 30,
    DeepStone = 31,
    DeepWall = 32,
    Magmaite = 33,
    CinderOre = 34,
    Ironstone = 35,
    Saltstone = 36,
    // The kinds the client's biome atlas draws: ground rows, background walls, water, paths and bridges, and the cave and tree
    // shades of its flat terrain colours.
    PrimeValley = 37,
    SunlitMeadow = 38,
    ForkedRiverbed = 39,
    WorkshopGround = 40,
    WaterReservoir = 41,
    MainRoute = 42,
    OutwardRoute = 43,
    TemporalEcho = 44,
    CauchyScar = 45,
    IntegralMarker = 46,
    ResonantSpring = 47,
    GraphPilaster = 48,
    ConvergentBridge = 49,
    SpectralComb = 50,
    SiteRoad = 51,
    EastMountain = 52,
    WestMountain = 53,
    SouthMountain = 54,
    ConvergenceGate = 55,
    FocusChamber = 56,
    RunningWater = 57,
    AscentPath = 58,
    Slope = 59,
    Chasm = 60,
    MainBridge = 61,
    HangingBridge = 62,
    Cave = 63,
    TrunkBase = 64,
    TreeTrunk = 65,
    Leaves = 66
}

/// <summary>
/// With no zero member, default(TerrainActionKind) is not a named action.
/// </summary>
public enum TerrainActionKind : byte { Mine = 1, PlaceDirt = 2 }
public enum LiquidKind : byte { None = 0, Water = 1, Lava = 2 }
/// <summary>
/// Applied is 0, the default value of this result.
/// </summary>
public enum TerrainClientUpdateResult { Applied, Stale, RevisionGap, MissingChunk, OutOfInterest, Invalid }
public enum DurableOperationLookupStatus { NotFound = 0, Replayed = 1, PayloadMismatch = 2 }
public interface ITerrainPersistence
{
    /// <summary>
    /// Operations are looked up by character and operation id together with a request fingerprint;
    /// priorResult may be null.
    /// </summary>
    DurableOperationLookupStatus LookupOperation(System.Guid characterId, System.Guid operationId, string requestFingerprint, out TerrainActionResult? priorResult);
    TerrainChunkSnapshot LoadChunk(ChunkKey key);
    /// <summary>
    /// Chunks are read whole by key, while commits take one durable action at a time.
    /// </summary>
    TerrainActionCommitOutcome CommitTerrainAction(DurableTerrainAction action);
}

public interface IHomesteadPersistence
{
    IReadOnlyList<HomesteadClaim> ReadRegionClaims(WorldScope scope);
    ClaimCreationResult CreateClaim(System.Guid operationId, System.Guid ownerCharacterId, WorldScope scope, TileRectangle bounds, HomesteadConfiguration configuration);
    /// <summary>
    /// A role change carries the permission revision the caller expects, and role is nullable.
    /// </summary>
    ClaimRoleChangeResult ChangeClaimRole(System.Guid operationId, System.Guid actorCharacterId, System.Guid targetCharacterId, System.Guid claimId, ClaimRole? role, long expectedPermissionRevision, WorldScope scope);
}
