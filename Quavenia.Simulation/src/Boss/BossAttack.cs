namespace Quavenia.Simulation.Boss;

/// <summary>
/// One boss attack: a telegraphed ground hazard with its own timing, damage and
/// dimensions. Descriptive data only.
/// </summary>
public sealed record BossAttack
{
    /// <summary>Stable identifier, unique on this boss kind.</summary>
    public required string Id { get; init; }

    /// <summary>Ground shape name.</summary>
    public required string Shape { get; init; }

    /// <summary>Warning before the hazard lands, in ticks.</summary>
    public int TelegraphTicks { get; init; }

    /// <summary>Ticks the ground hazard is active, impact to clear.</summary>
    public int ActiveTicks { get; init; }

    /// <summary>Exposed recovery after the ground clears, in ticks.</summary>
    public int RecoverTicks { get; init; }

    /// <summary>Health one hit deducts.</summary>
    public int Damage { get; init; }

    /// <summary>Ring radius, in pixels.</summary>
    public int RadiusPixels { get; init; }

    /// <summary>Band thickness, in pixels.</summary>
    public int BandPixels { get; init; }

    /// <summary>Reach, in pixels.</summary>
    public int ReachPixels { get; init; }

    /// <summary>Half height either side of the aim, in pixels.</summary>
    public int HalfHeightPixels { get; init; }

    /// <summary>Height, in pixels.</summary>
    public int HeightPixels { get; init; }

    /// <summary>Safe clearance above, in pixels.</summary>
    public int SafeAbovePixels { get; init; }

    /// <summary>Number of hazards the attack spawns.</summary>
    public int Count { get; init; } = 1;

    /// <summary>Free-text description.</summary>
    public string Description { get; init; } = "";
}
