namespace Quavenia.World;

/// <summary>
/// Explicit numeric codes are given, so new species should be appended rather than renumbered.
/// </summary>
public enum TreeSpecies
{
    Oak = 0,
    Pine = 1,
    Palm = 2,
    Cactus = 3,
    Mangrove = 4,
    Fir = 5,
    // Species the client has tree sheets for.
    Sapling = 6,
    Birch = 7,
    Dead = 8,
    Fruit = 9
}
