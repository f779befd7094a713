namespace Quavenia.World;

/// <summary>
/// Values start at 1, so a zero value is not a valid action.
/// </summary>
public enum ClaimAction : byte
{
    View = 1,
    Enter = 2,
    UseFacility = 3,
    EditTerrain = 4,
    UseBlueprint = 5,
    CreateContainer = 6,
    ManageAcl = 7,
    Harvest = 8
}

/// <summary>
/// Roles are listed from most to least privileged.
/// </summary>
public enum ClaimRole : byte
{
    Owner = 1,
    Builder = 2,
    Member = 3,
    Visitor = 4
}

/// <summary>
/// Values start at 1, so a zero value is not a valid kind.
/// </summary>
public enum ProtectedAreaKind : byte
{
    Landmark = 1,
    Foundation = 2,
    PublicCorridor = 3,
    Dungeon = 4,
    BossArena = 5,
    Realm = 6,
    EntryPlatform = 7,
    /// <summary>An area the region's own rules protect; the client draws it apart from the others.</summary>
    RegionLaw = 8
}
