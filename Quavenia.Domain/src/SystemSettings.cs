/*
 * Immutable rule records for forging, professions and dismantling; profession rules convert
 * between levels and cumulative experience.
 */
namespace Quavenia.Domain;

public sealed record AncientForgeRules(int QueueSlots, int FeePerTierSize);

public sealed record ProfessionRules(int BaseXp, int FullXpCrafts, int RepeatXpPercent, int CoefficientMilli, int ExponentMilli, int MaximumLevel)
{
    /// <summary>
    /// Milli values are divided by 1000, so coefficient 100000 and exponent 2000 give level 3 =
    /// 100·2² = 400; levels beyond MaximumLevel are capped.
    /// </summary>
    public long ExperienceFor(int level) => level <= 1 ? 0 : (long)Math.Round(CoefficientMilli / 1000d * Math.Pow(Math.Min(level, MaximumLevel) - 1, ExponentMilli / 1000d));
    /// <summary>
    /// Scans upward from level 1 and stops at MaximumLevel.
    /// </summary>
    public int LevelOf(long experience)
    {
        var level = 1;
        while (level < MaximumLevel && experience >= ExperienceFor(level + 1)) level++;
        return level;
    }
}

public sealed record DismantleRules(int ReturnPercent);
