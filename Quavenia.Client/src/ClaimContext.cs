using Godot;
using Quavenia.World;

namespace Quavenia.Client;

/// <summary>
/// The rights half of a claim, next to the player's <see cref="ClaimStanding"/>:
/// which claim it is, its revisions, and whether building and station use are granted.
/// <see cref="Title"/> and <see cref="Detail"/> give the text shown for the standing.
/// </summary>
public readonly record struct ClaimContext(
    ClaimStanding Standing,
    System.Guid ClaimId,
    long Revision,
    long PermissionRevision,
    bool CanBuild,
    bool CanUseFacilities)
{
    /// <summary>
    /// Chosen from Standing alone; CanBuild and CanUseFacilities play no part. A standing outside
    /// the six named values gives an empty title.
    /// </summary>
    public string Title => Standing switch
    {
        ClaimStanding.Owner => "Your claim",
        ClaimStanding.Builder => "Claim · Builder",
        ClaimStanding.Member => "Claim · Member",
        ClaimStanding.Visitor => "Claim · Visitor",
        ClaimStanding.Protected => "Protected area",
        ClaimStanding.Wilderness => "Unclaimed land",
        _ => "",
    };

    /// <summary>
    /// The text is fixed per standing and does not change with the granted flags. Unnamed values
    /// also give empty text.
    /// </summary>
    public string Detail => Standing switch
    {
        ClaimStanding.Owner => "build, stations, manage",
        ClaimStanding.Builder => "build, stations",
        ClaimStanding.Member => "stations only, no building",
        ClaimStanding.Visitor => "no building, no stations",
        ClaimStanding.Protected => "no building",
        ClaimStanding.Wilderness => "free to build",
        _ => ""
    };
}
