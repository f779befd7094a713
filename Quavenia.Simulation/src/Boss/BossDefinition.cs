namespace Quavenia.Simulation.Boss;

/// <summary>One boss opponent: a regular mob-like boss or a cataclysm. Read-only at runtime.</summary>
public sealed record BossDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }

    /// <summary><c>"mob"</c> or <c>"cataclysm"</c>.</summary>
    public required string Kind { get; init; }

    /// <summary>The realm id the boss belongs to.</summary>
    public required string Realm { get; init; }

    /// <summary>The recommended-party band; 0/0 when unset.</summary>
    public int RecommendedMin { get; init; }
    public int RecommendedMax { get; init; }

    /// <summary>Health for a single player; raised by <see cref="HealthPerExtraPlayer"/> for each extra player.</summary>
    public int Health { get; init; }
    /// <summary>
    /// HealthFor treats 0 or 1 players as one. For example, 1000 base plus 200 each with 4 players
    /// gives 1600.
    /// </summary>
    public int HealthPerExtraPlayer { get; init; }

    /// <summary>The body footprint, for hit tests.</summary>
    public int HalfWidthPixels { get; init; }
    public int HalfHeightPixels { get; init; }

    /// <summary>Reposition speed while engaging.</summary>
    public int RunSpeedPixelsPerSecond { get; init; }

    /// <summary>Sight radius for the target query; 0 waits for pulls and hits.</summary>
    public int DetectRadiusPixels { get; init; }

    /// <summary><c>"hit"</c> or <c>"nearest"</c>.</summary>
    public required string Targeting { get; init; }

    /// <summary>Condition names the boss is immune to.</summary>
    public required IReadOnlyList<string> Immunities { get; init; }

    /// <summary>
    /// Ids must be unique, because Attack throws on a missing or duplicate id.
    /// </summary>
    public required IReadOnlyList<BossAttack> Attacks { get; init; }

    /// <summary>
    /// PhaseAt takes the last phase whose FromHealthPercent is at least the given percent, so keep
    /// this list ordered highest-band first. With bands 100, 60 and 30, a boss at 45 gets the 60
    /// phase. A percent above every band throws.
    /// </summary>
    public required IReadOnlyList<BossPhase> Phases { get; init; }

    /// <summary>The boss's engage rules.</summary>
    public required BossStage Stage { get; init; }

    public required string DropTable { get; init; }
    public int FighterXp { get; init; }
    public int RespawnTicks { get; init; }

    /// <summary>The placement order of the boss.</summary>
    public int Slot { get; init; }

    public string Description { get; init; } = "";

    /// <summary>
    /// This is an exact, case-sensitive match, so every other Kind counts as not a cataclysm.
    /// </summary>
    public bool IsCataclysm => Kind == "cataclysm";

    /// <summary>The attack with <paramref name="id"/> (throws when absent).</summary>
    public BossAttack Attack(string id) => Attacks.Single(a => a.Id == id);

    /// <summary>Party-scaled max health: the base plus the per-player increment
    /// for each player beyond the first.</summary>
    public int HealthFor(int players) => Health + HealthPerExtraPlayer * Math.Max(0, players - 1);

    /// <summary>The phase holding at <paramref name="healthPercent"/> — the one whose band contains
    /// it; phases are listed highest-band first, the last being the floor.</summary>
    public BossPhase PhaseAt(int healthPercent) => Phases.Last(p => healthPercent <= p.FromHealthPercent);
}
