/*
 * Computes experience amounts. ForContribution weights a player's contribution facts by
 * discipline, ApplySoftCap counts only an hourly quota at full rate and decays the rest, and
 * Spillover takes a percentage share. The methods are stateless, so the caller must store the
 * returned NextUsed and pass it into the next ApplySoftCap call within the hour.
 */
using System;
using System.Linq;

namespace Quavenia.Domain;

public static class DisciplineRules
{
    public static (long Effective, long NextUsed) ApplySoftCap(long requested,
        long fullRateUsedThisHour, SoftCapSettings cap)
    {
        if (requested < 0 || fullRateUsedThisHour < 0)
            throw new ArgumentOutOfRangeException(nameof(requested));
        var fullRateRemaining = Math.Max(0, cap.FullRatePerHour - fullRateUsedThisHour);
        var fullRate = Math.Min(requested, fullRateRemaining);
        var decayed = requested - fullRate;
        // Int128 keeps the multiplication from overflowing. For example, quota 1000, used 800,
        // requested 500, decay 25 gives 200 at full rate plus 300*25/100=75, so effective is 275
        // and NextUsed is 1000.
        var effective = fullRate + (long)((Int128)decayed * cap.DecayPercent / 100);
        return (effective, fullRateUsedThisHour + fullRate);
    }

    public static long Spillover(long effectiveExperience, int spilloverPercent)
        => (long)((Int128)effectiveExperience * spilloverPercent / 100);

    public static long ForContribution(ContributionFacts facts, Discipline discipline,
        ExperienceEventSettings weights)
    {
        Int128 raw = discipline switch
        {
            Discipline.Striker =>
                (Int128)facts.DamageDealt * weights.DamagePerThousand +
                (Int128)facts.RubbleTicks * weights.ObjectiveTickPerThousand,
            Discipline.Vanguard =>
                (Int128)facts.DamageMitigated * weights.MitigatedPerThousand +
                (Int128)facts.DamageDealt * weights.DamagePerThousand / 2 +
                (Int128)facts.RubbleTicks * weights.ObjectiveTickPerThousand,
            Discipline.Warden =>
                (Int128)facts.HealingDone * weights.HealingPerThousand +
                (Int128)facts.RubbleTicks * weights.ObjectiveTickPerThousand,
            _ => throw new ArgumentOutOfRangeException(nameof(discipline))
        };
        // Weights are per thousand, so dividing by 1000 truncates to whole units. The result is
        // capped at MaximumPerGrant and floored at zero.
        return Math.Max(0, (long)Int128.Min(raw / 1000, weights.MaximumPerGrant));
    }

    /// <summary>
    /// Results are sorted by their byte value, so callers always get the same order.
    /// </summary>
    public static Discipline[] Others(Discipline of)
        => Enum.GetValues<Discipline>().Where(d => d != of).OrderBy(d => (byte)d).ToArray();
}
