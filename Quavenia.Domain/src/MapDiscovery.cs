namespace Quavenia.Domain;

/// <summary>
/// The discovered map of a region: one <see cref="MapCellClass"/> per cell, row by row from the
/// top-left cell at (MinTileX, MinTileY).
/// </summary>
public sealed record MapDiscovery(long MinTileX, long MinTileY, int Columns, int Rows, IReadOnlyList<MapCellClass> Cells)
{
    /// <summary>
    /// Four 2-bit cells to a byte, low bits first, the last byte zero-padded: cell 6 sits in byte
    /// 1 at shift 4, and 3 x 3 cells need 3 bytes.
    /// </summary>
    public byte[] Pack()
    {
        var packed = new byte[(Columns * Rows + 3) / 4];
        for (var index = 0; index < Columns * Rows; index++)
            packed[index >> 2] |= (byte)((byte)Cells[index] << ((index & 3) * 2));
        return packed;
    }
}
