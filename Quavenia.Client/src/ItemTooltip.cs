/*
 * Turns one item detail message into the ordered display lines of its inspect panel: header and
 * roll flag, kind line, stats, modifiers, requirement, set, binding and durability. The helpers
 * turn snake_case protocol ids, stat names and slot ids into readable words. Titled is the
 * fallback for Stat and Slot, and DisciplinePanelModel also uses it for discipline names.
 */
using System.Collections.Generic;
using System.Linq;
using Quavenia.Protocol;

namespace Quavenia.Client;

/// <summary>Composes the inspect-an-item panel (design 086). One item, whole-item effect, calm and
/// mechanically honest: the requirement outcome of the WIELDER is shown beside the item</summary>
public static class ItemTooltip
{
    public static IReadOnlyList<string> Build(ItemDetailMessage d)
    {
        var o = new List<string> { $"{d.Name}  [{d.RarityName}]" };
        var flags = new List<string>();
        // Perfect takes precedence, so at most one roll flag is added.
        if (d.Perfect)
        {
            flags.Add("PERFECT ROLL: every modifier at its maximum");
        }
        else if (d.NearTop)
        {
            flags.Add("Near-top roll: every modifier in its top quarter");
        }

        o.AddRange(flags);
        var origin = d.IsRelic ? "Relic" : "Crafted";
        o.Add($"{Titled(d.Kind)} · Tier {d.Tier} · {origin}" + (d.Slot.Length > 0 ? " · " + Slot(d.Slot) : ""));
        // Stats that are zero on both sides are hidden. When the effective value differs from the
        // item's base, the base follows in parentheses, e.g. "Damage 12 (item: 15)".
        foreach (var s in d.Stats.Where(s => s.Effective > 0 || s.Base > 0))
        {
            o.Add(s.Base == s.Effective ? $"{Stat(s.Name)} {s.Effective}" : $"{Stat(s.Name)} {s.Effective} (item: {s.Base})");
        }

        foreach (var m in d.Modifiers)
        {
            // A suffixed id such as move_speed_percent loses "_percent" before lookup, giving "+5%
            // movement speed".
            o.Add($"+{m.Value}% {Stat(m.Id.Replace("_percent", ""))} (rolled {m.Min} to {m.Max})");
        }

        if (d.Discipline is not null)
        {
            // which discipline, which level, met or not,
            // and how far short of meeting it the item sits
            o.Add(d.Proficiency == 1
                ? $"NOT MET: needs {Titled(d.Discipline)} {d.RequirementLevel} (you have {d.WielderLevel}). Works at {d.EffectPermille / 10}% of its effect."
                : d.Proficiency == 3
                    ? $"Requirement met: {Titled(d.Discipline)} {d.RequirementLevel}. Mastery bonus +{(d.EffectPermille - 1000) / 10.0:0.#}%."
                    : $"Requirement met: {Titled(d.Discipline)} {d.RequirementLevel}.");
        }

        if (d.SetName is not null)
        {
            // The set size of 5 and the threshold of 3 are fixed in the text; only SetActive comes
            // from the message.
            o.Add($"{d.SetName}: {d.SetPieces} of 5 worn · bonus at 3 pieces: {(d.SetActive ? "ACTIVE" : "inactive")}");
        }

        o.Add(d.BindState switch
        {
            "trade_window" => "Tradeable for " + Duration(d.TradeSecondsLeft) + ", then bound to you.",
            "bound" => "Bound to you: cannot be traded.",
            _ => "Tradeable.",
        });
        if (d.MaximumDurability > 0)
        {
            o.Add($"Durability {d.Durability}/{d.MaximumDurability}");
        }

        return o;
    }

    /// <summary>
    /// Minutes round up: 59 shows "59 s", and 61 gives (61 + 59) / 60 = 2 min.
    /// </summary>
    public static string Duration(int seconds) => seconds >= 3600 ? "1 hour" : seconds < 60 ? $"{seconds} s" : $"{(seconds + 59) / 60} min";

    // Protocol ids are snake_case and stat names are ids (clients may not invent protocol names):
    // translated here, for display only.
    public static string Titled(string id)
        => string.Join(' ', id.Split('_').Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));

    /// <summary>
    /// Unlisted names fall back to Titled, so pick_rate becomes "Pick Rate".
    /// </summary>
    public static string Stat(string name) => name switch
    {
        // the item's own base stats (ItemStats field names)
        "damage" => "Damage",
        "effectPower" => "Effect power",
        "defence" => "Defence",
        "health" => "Health",
        "speedMilli" => "Speed",
        "stagger" => "Stagger",
        "threat" => "Threat",
        "focusRegen" => "Focus regen",
        "resource" => "Resource",
        "pickaxePower" => "Pickaxe power",
        "axePower" => "Axe power",
        "buildPower" => "Build power",
        // relic modifiers (RelicModifierCatalog ids)
        "cooldown_reduction" => "cooldown reduction",
        "move_speed" => "movement speed",
        "focus_regen" => "Focus regen",
        "guard_gain" => "guard gain",
        "stamina_regen" => "stamina regen",
        "effect_power" => "effect power",
        "threat_" => "threat",
        _ => Titled(name),
    };

    /// <summary>
    /// Both ring slots share one label.
    /// </summary>
    public static string Slot(string slot) => slot switch
    {
        "ring_1" => "Ring",
        "ring_2" => "Ring",
        _ => Titled(slot),
    };
}
