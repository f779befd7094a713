namespace Quavenia.Simulation.Colossus;

/// <summary>
/// A repeating hit window on the colossus: how often it opens, how long it
/// stays open, how long the warning runs, and the damage percent it applies.
/// </summary>
public sealed record ColossusWindow(
    int OpenEveryTicks, int OpenTicks, int WarnTicks, int DamagePercent);

/// <summary>
/// One phase of the authored encounter.
/// </summary>
public sealed record ColossusPhase
{
    public required string Id { get; init; }

    /// <summary>
    /// Unlike Id, this is not required and is zero when omitted.
    /// </summary>
    public int DurationTicks { get; init; }
    public required IReadOnlyList<string> Hittable { get; init; }
    public required IReadOnlyList<string> Attacks { get; init; }
    public int GapTicks { get; init; }
    /// <summary>
    /// Defaults to 100 when a phase does not set it.
    /// </summary>
    public int DamagePercent { get; init; } = 100;

    /// <summary>Null means no window this phase.</summary>
    public ColossusWindow? Window { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a phase that omits it names no platforms to destroy.
    /// </summary>
    public IReadOnlyList<string> DestroyPlatforms { get; init; } = [];

    public Boss.BossSummon? Summon { get; init; }
}

/// <summary>
/// One hittable part of the colossus: an arm, the head or the heart, with its base health and a
/// hitbox placed relative to the body centre.
/// </summary>
public sealed record ColossusPart(string Id, string Kind, int Health, int HitboxX, int HitboxY, int HitboxWidth, int HitboxHeight);

public sealed record ColossusPlatform(string Id, int MinX, int MaxX, int Y);

public sealed record ColossusObjective(
    string Id,
    string Kind,
    int Required,
    int PerCharacterCap,
    int CooldownTicks,
    int FallbackAfterTicks,
    string Effect,
    int EffectPercent);
