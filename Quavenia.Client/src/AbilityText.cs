using System.Collections.Generic;
using Quavenia.Domain;

namespace Quavenia.Client;

/// <summary>Numbers shown on an ability sight: the receiver's level-scaled power (see design 084), not the
/// abilities.json authoring baseline.</summary>
public static class AbilityText
{
    public static string Line(AbilityDefinition a, int level)
    {
        // Permille power for this level; values below 1000 are raised to 1000 before scaling, so
        // display never shrinks a magnitude.
        int p = AbilityCatalog.PowerPermille(a, level);
        var parts = new List<string>();
        if (a.Cost > 0)
        {
            parts.Add($"{a.Cost} {a.Resource}");
        }

        // Cooldown ticks are divided by 30 per second: 45 ticks shows "1.5 s".
        parts.Add($"{a.CooldownTicks / 30.0:0.#} s cooldown");
        if (a.RangePixels > 0)
        {
            parts.Add($"{a.RangePixels} px");
        }

        // the main magnitude, scaled; a *Percent value is a discount, never amplified (design 084)
        foreach (var key in new[] { "damage", "amount", "absorb", "healPerPulse", "baseDamage", "baseHeal", "mitigationPercent" })
        {
            if (a.Params.TryGetValue(key, out var v))
            {
                // "baseDamage" becomes "damage", while "healPerPulse" becomes "healperpulse".
                var name = key.Replace("base", "").ToLowerInvariant();
                parts.Add(key.EndsWith("Percent") ? $"{v}% less damage" : $"{(name == "" ? "power" : name)} {AbilityCatalog.Scale(v, System.Math.Max(1000, p))}");
                break;
            }
        }

        return string.Join(" · ", parts);
    }
}
