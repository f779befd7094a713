using Quavenia.Protocol;
using Quavenia.World;

namespace Quavenia.Client;

/// <summary>Whose rules are in force at a tile, best effort from the region snapshot a client holds.
/// The client only ever knows the region around it, so this is a prediction shown to the player; the server's permission
/// checks remain the only ones that count, and a disagreement simply arrives as a rejection.
/// Pure, so the boundary rules are proved headless rather than only by walking across a border in play (contracts/07).</summary>
public static class ClaimContexts
{
    public static ClaimContext At(HomesteadRegionSnapshotMessage snapshot, WorldTileCoordinate? tile)
    {
        // With no snapshot or no tile the answer is Unknown with both permissions false, so
        // nothing is predicted as allowed.
        if (snapshot is not { } recorded || tile is not { } at) return new(ClaimStanding.Unknown, Guid.Empty, 0, 0, false, false);
        // The first matching claim wins if bounds overlap, and claims take precedence over
        // protected areas.
        var claim = recorded.Claims.FirstOrDefault(c => c.Bounds.Contains(at));
        if (claim is not null)
        {
            // Any role not listed, including none, is treated as Visitor.
            var standing = claim.LocalRole switch { ClaimRole.Owner => ClaimStanding.Owner, ClaimRole.Builder => ClaimStanding.Builder, ClaimRole.Member => ClaimStanding.Member, _ => ClaimStanding.Visitor };
            // The last two flags are build and interact: owners and builders may build; members
            // may also interact; visitors may do neither.
            return new(standing, claim.ClaimId, claim.Revision, claim.PermissionRevision, standing is ClaimStanding.Owner or ClaimStanding.Builder, standing is ClaimStanding.Owner or ClaimStanding.Builder or ClaimStanding.Member);
        }
        // Protected ground allows interaction but never building.
        if (recorded.ProtectedAreas.Any(a => a.Bounds.Contains(at))) return new(ClaimStanding.Protected, Guid.Empty, 0, 0, false, true);
        return new(ClaimStanding.Wilderness, Guid.Empty, 0, 0, true, true);
    }

    /// <summary>The line the client announces when the player crosses a claim boundary, or null when nothing the player
    /// should be told has changed (contracts/07: a client revision change is not proof of work, so hints read membership).</summary>
    public static string Transition(ClaimContext before, ClaimContext after)
    {
        // A missing snapshot on either side says nothing, which avoids a spurious "Entered" line
        // on first load.
        if (before.Standing == ClaimStanding.Unknown || after.Standing == ClaimStanding.Unknown) return null;
        if (before.ClaimId == after.ClaimId && before.Standing == after.Standing) return null;
        // Same claim with a different standing means the role changed in place, not that the
        // player crossed a border.
        if (after.ClaimId != Guid.Empty && before.ClaimId == after.ClaimId) return $"Your role here is now {after.Standing}.";
        if (after.ClaimId != Guid.Empty) return after.Standing != ClaimStanding.Owner ? $"Entered a claim as {after.Standing}." : "Entered your claim.";
        // Wilderness and protected areas both have an empty claim id, so moving between them is
        // not announced.
        return before.ClaimId != Guid.Empty ? "Left the claim." : null;
    }
}
