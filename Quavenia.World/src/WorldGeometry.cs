/*
 * Relates chunks, tiles, pixels and micro-pixels through fixed scale constants, and divides
 * coordinates with flooring so negative positions fall into the cell below instead of rounding
 * toward zero.
 */
namespace Quavenia.World;

/// <summary>
/// Integer geometry for unbounded world chunks, tiles and sub-pixel positions.
/// </summary>
public static class WorldGeometry
{
    public const int ChunkSizeTiles = 64;
    public const int CellsPerChunk = ChunkSizeTiles * ChunkSizeTiles;
    public const int TileSizePixels = 16;
    public const int DevelopmentPlayerGroundOffsetPixels = 14;
    public const long MicroPixelsPerPixel = 1_000_000;
    /// <summary>
    /// 16 pixels times 1,000,000 gives 16,000,000 micro-pixels per tile.
    /// </summary>
    public const long MicroPixelsPerTile =
        TileSizePixels * MicroPixelsPerPixel;
    public const long MaximumTileCoordinate = long.MaxValue;

    public static long FloorDiv(
        long value,
        long divisor)
    {
        if (divisor <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(divisor));
        }

        long quotient = value / divisor;
        // C# division truncates toward zero; for (-1, 64) the quotient is 0 and the remainder -1,
        // so the result is -1.
        return value % divisor < 0 ? quotient - 1 : quotient;
    }

    public static long FloorMod(
        long value,
        long divisor)
    {
        if (divisor <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(divisor));
        }

        long remainder = value % divisor;
        // For (-1, 64) the remainder -1 becomes 63, keeping results within 0 to divisor minus 1.
        return remainder < 0
            ? remainder + divisor
            : remainder;
    }

    public static long FloorDiv(
        decimal value,
        decimal divisor)
    {
        if (divisor <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(divisor));
        }

        decimal result = Math.Floor(value / divisor);
        // Checked before the cast, which would otherwise throw OverflowException;
        // MaximumTileCoordinate equals long.MaxValue, so the full long range is accepted.
        if (result < long.MinValue ||
            result > MaximumTileCoordinate)
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                "World coordinate is outside the supported 64-bit range.");
        }

        return (long)result;
    }
}
