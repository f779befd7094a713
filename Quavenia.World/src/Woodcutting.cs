using Quavenia.Domain;

namespace Quavenia.World;

// A tree's state packed into a single ground value.
//
// Zero (or less) is an untouched natural tree. A value below 10000 is a natural tree that has taken
// damage: the hundreds hold the damaged segment and the last two digits the damage.
//
// A value of 10000 or more is a cut tree: the ten-thousands hold its cut height plus one, and the
// lower digits hold the damaged segment and the damage as for a natural tree.
public readonly record struct TreeState(bool Natural, int CutHeight, int DamagedSegment, int Damage)
{
    /// <summary>
    /// For example, 30512 unpacks as a cut tree of height 2 with segment 5 and damage 12.
    /// </summary>
    public static TreeState Unpack(int value)
        => value <= 0 ? new TreeState(true, 0, 0, 0)
           : value >= 10000 ? new TreeState(false, value / 10000 - 1,
                                            value / 100 % 100, value % 100)
           : new TreeState(true, 0, value / 100 % 100, value % 100);

    /// <summary>
    /// Segment and damage must each stay within 0–99 or they spill into the neighbouring field. A
    /// cut height of 0 still packs to at least 10000, so it stays distinct from natural trees.
    /// </summary>
    public int Pack()
        => Natural ? DamagedSegment == 0 && Damage == 0 ? 0 : DamagedSegment * 100 + Damage
                   : (CutHeight + 1) * 10000 + DamagedSegment * 100 + Damage;

    // Height of the bole.
    public int Height(WorldScope scope, long x) => Natural ? HutContent.NaturalHeight(scope, x) : CutHeight;

    public bool HasCanopy => Natural;
}

public sealed record TreeChop(TreeState State, bool Felled, int SegmentsRemoved, bool CanopyRemoved);
