/*
 * Packs a liquid into one byte: the low four bits hold the amount, capped at Full, and bit 0x10
 * marks lava.
 */
namespace Quavenia.World;

public static class LiquidCell
{
    public const int Full = 8;
    const byte LavaBit = 0x10;
    public static byte Encode(LiquidKind kind, int amount)
        => amount <= 0 || kind == LiquidKind.None ? (byte)0 : (byte)((kind == LiquidKind.Lava ? LavaBit : (byte)0) | Math.Min(Full, amount));
    public static int Amount(byte cell) => cell & 0x0F;
    public static LiquidKind Kind(byte cell) => Amount(cell) == 0 ? LiquidKind.None : (cell & LavaBit) != 0 ? LiquidKind.Lava : LiquidKind.Water;
    /// <summary>
    /// Empty is valid only as byte 0, and the top three bits and amounts above Full are rejected.
    /// </summary>
    public static bool IsValid(byte cell) => (cell & 0xE0) == 0 && Amount(cell) is >=0 and <=Full && (Amount(cell) > 0 || cell == 0);
}
