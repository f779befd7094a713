/*
 * Immutable placed entity whose footprint, layer, solidity and floor need all derive from Kind and
 * Value.
 */
using Quavenia.Domain;

namespace Quavenia.World;

public sealed record HutEntity(long X, long Y, string Kind, int Value = 0, Guid EntityId = default)
{
    public int Width => Kind is "workbench" or "forge" ? 2 : 1;
    public int Height => Kind == "door" ? 3 : 1;
    public int Layer => Kind == "wood_wall" ? 0 : Kind == "tree" ? 2 : 1;
    /// <summary>
    /// Bounds are half-open, so a door at (5, 2) covers y 2 to 4 but not 5.
    /// </summary>
    public bool Contains(long x, long y) => x >= X && x < X + Width && y >= Y && y < Y + Height;
    /// <summary>
    /// A door blocks only while its Value is zero.
    /// </summary>
    public bool Solid => Kind == "wood_block" || (Kind == "door" && Value == 0);
    public bool NeedsFloor => Kind is "door" or "workbench" or "forge" or "chest";
}
