using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quavenia.World;

/// <summary>
/// Immutable axis-aligned tile bounds in canonical signed <c>long</c> tile space. <see cref="Width"/> and
/// <see cref="Height"/> are the inclusive tile counts and must be positive; <see cref="RightExclusive"/> and
/// <see cref="BottomExclusive"/> are the exclusive edges used by all overlap checks.
/// </summary>
public sealed record TileRectangle
{
    /// <summary>
    /// Initializes positive-size bounds and stores only the origin and positive dimensions. The exclusive edges
    /// are derived with checked arithmetic so they cannot be caller-forged out of sync.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Either size is not positive, or an edge cannot fit in signed <c>long</c> tile space.</exception>
    [JsonConstructor]
    public TileRectangle(long x, long y, int width, int height)
    {
        // Both sizes must be at least 1, so an empty rectangle never exists.
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        // Validating both edges here keeps RightExclusive and BottomExclusive from ever throwing
        // later. For example, x = long.MaxValue - 2 with width 3 is rejected, while width 2 is
        // accepted with its edge at long.MaxValue.
        try { _ = checked(x + width); }
        catch (OverflowException) { throw new ArgumentOutOfRangeException(nameof(x), x, "Rectangle right edge exceeds the supported signed tile range."); }
        try { _ = checked(y + height); }
        catch (OverflowException) { throw new ArgumentOutOfRangeException(nameof(y), y, "Rectangle bottom edge exceeds the supported signed tile range."); }
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    /// <summary>Gets the inclusive origin X tile.</summary>
    public long X { get; }

    /// <summary>Gets the inclusive origin Y tile.</summary>
    public long Y { get; }

    /// <summary>Gets the inclusive positive tile width.</summary>
    public int Width { get; }

    /// <summary>Gets the inclusive positive tile height.</summary>
    public int Height { get; }

    /// <summary>Gets the exclusive right edge.</summary>
    [JsonIgnore]
    public long RightExclusive => checked(X + Width);

    /// <summary>Gets the exclusive bottom edge.</summary>
    [JsonIgnore]
    public long BottomExclusive => checked(Y + Height);

    /// <summary>
    /// Gets the tile area, computed with checked arithmetic. This derived value is deliberately not serialized.
    /// </summary>
    [JsonIgnore]
    public long Area => checked((long)Width * Height);

    /// <summary>Reports whether <paramref name="point"/> is inside this half-open rectangle.</summary>
    public bool Contains(WorldTileCoordinate point) =>
        point.X >= X && point.X < RightExclusive && point.Y >= Y && point.Y < BottomExclusive;

    /// <summary>Reports whether two half-open rectangles share interior area.</summary>
    public bool Intersects(TileRectangle other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // The strict comparisons mean rectangles that only share an edge do not intersect. For
        // example, x 0 width 4 has right edge 4, and a rectangle at x 4 fails 4 < 4.
        return X < other.RightExclusive && other.X < RightExclusive && Y < other.BottomExclusive && other.Y < BottomExclusive;
    }
}

/// <summary>
/// A deterministic protected tile rectangle. IDs are stable ASCII semantic keys (not GUIDs) and must use 1–64
/// characters from letters, digits, dot, underscore, or hyphen.
/// </summary>
public sealed record ProtectedWorldArea
{
    /// <summary>
    /// Initializes and validates the semantic key, exact enum category, and non-null canonical bounds.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="bounds"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="id"/> is missing, too long, or contains a disallowed character.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="kind"/> is undefined.</exception>
    [JsonConstructor]
    public ProtectedWorldArea(string id, ProtectedAreaKind kind, TileRectangle bounds)
    {
        // The null and whitespace test runs first, so a null id never reaches Length.
        // IsAsciiLetterOrDigit rejects non-ASCII letters and digits that char.IsLetterOrDigit
        // would accept.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 64 || id.Any(character =>
            !char.IsAsciiLetterOrDigit(character) && character is not ('.' or '_' or '-')))
        {
            throw new ArgumentException("Protected-area IDs must use 1–64 ASCII letters, digits, dots, underscores, or hyphens.", nameof(id));
        }
        // This rejects numeric values that were cast or deserialized into the enum but match no
        // declared member.
        if (!Enum.IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        Id = id;
        Kind = kind;
        Bounds = bounds ?? throw new ArgumentNullException(nameof(bounds));
    }

    /// <summary>Gets the stable semantic ID.</summary>
    public string Id { get; }

    /// <summary>Gets the exact saved category.</summary>
    public ProtectedAreaKind Kind { get; }

    /// <summary>Gets the one persisted tile geometry. Missing, negative, overflowing, or zero sizes cannot exist.</summary>
    public TileRectangle Bounds { get; }
}
