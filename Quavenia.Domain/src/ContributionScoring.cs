/*
 * Scores each participant by taking their share of the group total on each of four contribution
 * paths, capping and rescaling that share, and averaging their two best paths into an aggregate
 * that is then mapped to a reward multiplier.
 */
namespace Quavenia.Domain;

public static class ContributionScoring
{
    public const int PathCapPermille = 500;
    public const int MinimumMultiplierPermille = 750;
    public const int MaximumMultiplierPermille = 1500;
    public static readonly IReadOnlyList<string> Paths =
    [
        "damage",
        "healing",
        "mitigation",
        "objective"
    ];

    /// <summary>
    /// Scores outside 0 to 1000 are clamped, so the result runs linearly from 750 to 1500; for
    /// example, 500 gives 750 + 375 = 1125.
    /// </summary>
    public static int MultiplierFor(int scorePermille) =>
        MinimumMultiplierPermille + (750 * Math.Clamp(scorePermille, 0, 1000) / 1000);

    public static IReadOnlyDictionary<Guid, ContributionScore> Score(
        IReadOnlyList<ContributionFacts> facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var totals = new[]
        {
            facts.Sum(static f => f.DamageDealt),
            facts.Sum(static f => f.HealingDone),
            facts.Sum(static f => f.DamageMitigated),
            facts.Sum(static f => f.RubbleTicks)
        };
        var result = new Dictionary<Guid, ContributionScore>();
        foreach (var participant in facts)
        {
            var own = new[]
            {
                participant.DamageDealt,
                participant.HealingDone,
                participant.DamageMitigated,
                participant.RubbleTicks
            };
            var values = Enumerable.Range(0, 4).Select(i =>
            {
                // This is the share of the path total in permille, or 0 when the total is not
                // positive; for example, 30 of 120 gives 250, which stays under the cap and
                // rescales to 500.
                var uncapped = totals[i] <= 0
                    ? 0
                    : (int)Math.Min(1000L, own[i] * 1000L / totals[i]);
                var capped = Math.Min(uncapped, PathCapPermille);
                return (Path: Paths[i], Score: capped * 1000 / PathCapPermille);
            })
                .OrderByDescending(static p => p.Score)
                .ThenBy(static p => Paths.ToList().IndexOf(p.Path))
                .ToArray();
            // Ties are broken by path order.
            var aggregate = (values[0].Score + values[1].Score) / 2;
            // A repeated CharacterId overwrites the earlier entry, and paths scoring zero are left
            // out of the top-path list.
            result[participant.CharacterId] = new(
                participant.CharacterId,
                aggregate,
                MultiplierFor(aggregate),
                values.Take(2).Where(static p => p.Score > 0).Select(static p => p.Path).ToArray());
        }
        return result;
    }
}
