using System.Collections.Generic;

namespace Quavenia.Simulation.Boss;

/// <summary>
/// Data-driven boss design. A phase summon brings in groups of a family, capped by how many may be alive at once.
/// </summary>
public sealed record BossSummon(
    string Family,
    int Count,
    int EveryTicks,
    int MaximumAlive);

/// <summary>
/// One part of a fight, with its own attacks, pacing, damage scaling and summons.
/// </summary>
public sealed record BossPhase
{
    public required string Id { get; init; }
    /// <summary>
    /// Health percentage at which this phase starts; left unset, it is zero.
    /// </summary>
    public int FromHealthPercent { get; init; }
    public required IReadOnlyList<string> Attacks { get; init; }
    /// <summary>
    /// Pause length in ticks, zero when left unset.
    /// </summary>
    public int GapTicks { get; init; }

    /// <summary>
    /// Percentage of an attack's base damage this phase puts out. Defaults to full damage.
    /// </summary>
    public int DamagePercent { get; init; } = 100;
    /// <summary>
    /// Null means this phase summons nothing.
    /// </summary>
    public BossSummon? Summon { get; init; }
}

/// <summary>
/// The stage a boss controls: sky, camera zoom, section count and the music for exploring, combat and the boss fight.
/// </summary>
public sealed record BossStage(
    string Sky,
    int CameraZoomPercent,
    int SectionCount,
    string MusicExplore,
    string MusicCombat,
    string MusicBoss);
