/*
 * Fixed-point positions and axis-aligned boxes in millionths of a pixel, built from whole-pixel
 * values, plus the outcome record of a collision move.
 */
using System.Runtime.InteropServices;

namespace Quavenia.Simulation;

[StructLayout(LayoutKind.Sequential)]
public readonly record struct FixedVector2(
    long XMicroPixels,
    long YMicroPixels)
{
    /// <summary>
    /// One pixel is 1,000,000 units, so FromPixels(3, -2) yields (3000000, -2000000).
    /// </summary>
    public const long UnitsPerPixel = 1_000_000L;

    public static FixedVector2 Zero => new(0, 0);

    /// <summary>
    /// The checked context makes an out-of-range multiplication throw OverflowException instead of
    /// wrapping silently.
    /// </summary>
    public static FixedVector2 FromPixels(long x, long y) => checked(new FixedVector2(x * UnitsPerPixel, y * UnitsPerPixel));

    public FixedVector2 WithX(long xMicroPixels) => this with { XMicroPixels = xMicroPixels };

    public FixedVector2 WithY(long yMicroPixels) => this with { YMicroPixels = yMicroPixels };
}

[StructLayout(LayoutKind.Sequential)]
public readonly record struct CollisionBox(
    long Left,
    long Top,
    long Right,
    long Bottom,
    bool IsOneWayPlatform = false)
{
    public static CollisionBox FromPixels(long left, long top, long right, long bottom)
    {
        // Zero or negative size is rejected before scaling; left 5 with right 5 throws.
        if (right <= left || bottom <= top)
        {
            throw new ArgumentException("Collision boxes require positive width and height.");
        }

        return checked(new CollisionBox(left * FixedVector2.UnitsPerPixel, top * FixedVector2.UnitsPerPixel, right * FixedVector2.UnitsPerPixel, bottom * FixedVector2.UnitsPerPixel));
    }

    /// <summary>
    /// Runs the same validation and scaling as FromPixels, then sets only the one-way flag.
    /// </summary>
    public static CollisionBox OneWayPlatformFromPixels(long left, long top, long right, long bottom) => FromPixels(left, top, right, bottom) with { IsOneWayPlatform = true };
}

[StructLayout(LayoutKind.Sequential)]
public readonly record struct CollisionMoveResult(
    FixedVector2 Position,
    bool HitHorizontal,
    bool HitVertical,
    bool Landed,
    bool HitCeiling);
