using Quavenia.Simulation.Boss;

namespace Quavenia.Simulation.Colossus;

/// <summary>The authored content of a cataclysm – what the server spawns.</summary>
public sealed record ColossusDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }

    /// <summary>Its health grows by this much for every player beyond the first,
    /// so a crowd cannot answer for one fighter.</summary>
    public int HealthPerExtraPlayerPercent { get; init; }
    /// <summary>
    /// These sizes, the detect radius, the attacks, the drop table and the stage pass unchanged
    /// into the boss definition built for every phase.
    /// </summary>
    public int HalfWidthPixels { get; init; }
    public int HalfHeightPixels { get; init; }
    public int DetectRadiusPixels { get; init; }
    /// <summary>
    /// Each part's health is scaled by PartHealthFor. With 2000 health, 25 percent and 4 players,
    /// that is 2000 × (100 + 75) / 100 = 3500. A party of zero or one gets the base health. The
    /// product is taken in long before dividing.
    /// </summary>
    public required IReadOnlyList<ColossusPart> Parts { get; init; }
    public required IReadOnlyList<BossAttack> Attacks { get; init; }
    public required IReadOnlyList<ColossusPhase> Phases { get; init; }
    public required IReadOnlyList<ColossusPlatform> Platforms { get; init; }
    public int MaximumTerrainChanges { get; init; }
    public required IReadOnlyList<ColossusObjective> Objectives { get; init; }
    public required string DropTable { get; init; }
    public required BossStage Stage { get; init; }
    public int FighterXp { get; init; }
    public string Description { get; init; } = "";

    /// <summary>Health for a part in a party of this many.</summary>
    public int PartHealthFor(ColossusPart part, int players) =>
        (int)(part.Health * (100L + HealthPerExtraPlayerPercent * Math.Max(0, players - 1)) / 100L);

    /// <summary>The world boss this cataclysm is while a given phase is active, so
    /// the brain that follows it is a boss brain and nothing new.</summary>
    public BossDefinition BrainFor(ColossusPhase phase) => new()
    {
        Id = Id,
        Name = Name,
        Kind = "cataclysm",
        Realm = "drowned_reach",
        RecommendedMin = 1,
        RecommendedMax = 10,
        Health = 1000,
        HalfWidthPixels = HalfWidthPixels,
        HalfHeightPixels = HalfHeightPixels,
        RunSpeedPixelsPerSecond = 0,
        DetectRadiusPixels = DetectRadiusPixels,
        Targeting = "threat",
        Immunities = BossCatalog.CrowdControls,
        Attacks = Attacks,
        DropTable = DropTable,
        Stage = Stage,
        Phases =
        [
            new BossPhase
            {
                // The brain gets a single phase from full health, so it never switches phases by
                // itself. Changing phase means building a new brain with BrainFor.
                Id = phase.Id,
                FromHealthPercent = 100,
                Attacks = phase.Attacks,
                GapTicks = phase.GapTicks,
                DamagePercent = phase.DamagePercent,
                Summon = phase.Summon
            }
        ]
    };
}
