/*
 * Keeps the latest equipment state from the authority and turns it into slot rows, a stat summary
 * and banner text, deciding nothing about legality. Update replaces State whole; Slots, SlotFor
 * and Summary read it and treat a null State as nothing worn. Resolve settles the pending command
 * by its operation id and sets Banner and BannerIsError from the result.
 */
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Client;

/// <summary>
/// The gear panel: what is worn, what it does, and the controls to wear and
/// remove. The view is a projection; nothing here decides legality.
/// </summary>
public sealed class EquipmentPanelModel
{
    public EquipmentStateMessage? State { get; private set; }

    public string Banner { get; private set; } = "";

    public bool BannerIsError { get; private set; }

    public PendingCommands Pending { get; } = new();

    public void Update(EquipmentStateMessage state) => State = state;

    /// <summary>The body slots with what is worn in each.</summary>
    public IReadOnlyList<SlotRow> Slots() =>
        EquipmentRules.AllSlots
            .Select(slot =>
            {
                // This is null when State is null or nothing is worn in the slot; if two worn
                // entries share a slot, the first wins.
                var worn = State?.Worn.FirstOrDefault(w => w.Slot == slot);
                return new SlotRow(
                    slot,
                    SlotLabel(slot),
                    worn?.Item.Name,
                    worn?.Item.RarityName,
                    worn?.Item.InstanceId,
                    worn is not null);
            })
            .ToArray();

    /// <summary>
    /// The four underscored slots get fixed labels; any other slot name goes through
    /// ItemTooltip.Titled.
    /// </summary>
    public static string SlotLabel(string slot) => slot switch
    {
        "main_hand" => "Main hand",
        "off_hand" => "Off hand",
        "ring_1" => "Ring 1",
        "ring_2" => "Ring 2",
        _ => ItemTooltip.Titled(slot),
    };

    /// <summary>
    /// Where donning this item would go: the first free compatible slot,
    /// falling back to the first one (to show the authority's refusal).
    /// </summary>
    public string? SlotFor(ItemDetailMessage item)
    {
        // A ring can go in either ring slot, while an item with an empty Slot has no options, so
        // the method returns null for it.
        var options = item.Slot switch
        {
            "ring" => new[] { "ring_1", "ring_2" },
            "" => Array.Empty<string>(),
            _ => new[] { item.Slot },
        };
        var worn = State?.Worn.Select(w => w.Slot).ToHashSet() ?? [];
        // For example, with ring_1 worn a ring gets ring_2; with both worn it gets ring_1 anyway,
        // so the request is still sent and the authority's refusal is shown. With no state,
        // nothing counts as worn and the first option wins.
        return options.FirstOrDefault(o => !worn.Contains(o)) ?? options.FirstOrDefault();
    }

    /// <summary>
    /// What the worn set means in one compact block: the aggregate
    /// multipliers and every set's state. Empty before the first state.
    /// </summary>
    public IReadOnlyList<string> Summary()
    {
        if (State is not { } state)
        {
            return [];
        }

        var gear = state.Gear;
        var lines = new List<string>
        {
            $"Weapon damage x{gear.DamagePermille / 1000.0:0.00} · effect power x{gear.EffectPowerPermille / 1000.0:0.00}",
            $"Defence {gear.Defence} · bonus health {gear.HealthBonus}",
        };
        var effects = new List<string>();
        // Each effect appears only when positive; zero or negative values are left out.
        if (gear.GuardGainPercent > 0)
        {
            effects.Add($"guard gain +{gear.GuardGainPercent}%");
        }

        if (gear.StaminaRegenPercent > 0)
        {
            effects.Add($"stamina regen +{gear.StaminaRegenPercent}%");
        }

        if (gear.FocusRegenPercent > 0)
        {
            effects.Add($"Focus regen +{gear.FocusRegenPercent}%");
        }

        if (gear.ThreatPercent > 0)
        {
            effects.Add($"threat +{gear.ThreatPercent}%");
        }

        if (gear.CooldownReductionPercent > 0)
        {
            effects.Add($"cooldowns -{gear.CooldownReductionPercent}%");
        }

        if (gear.MoveSpeedPercent > 0)
        {
            effects.Add($"movement +{gear.MoveSpeedPercent}%");
        }

        // The effects line is added only when at least one effect is positive, so the summary may
        // have just two lines plus the sets.
        if (effects.Count > 0)
        {
            lines.Add(string.Join(" · ", effects));
        }

        foreach (var bonus in state.Sets)
        {
            // The stat name loses "Percent" before it is titled; an inactive set shows its reason,
            // or "inactive" when the reason is null.
            lines.Add(
                $"{bonus.SetName}: {bonus.Pieces} pieces · "
                + (bonus.Active
                    ? $"ACTIVE: +{bonus.Value}% {ItemTooltip.Titled(bonus.Stat.Replace("Percent", ""))}"
                    : bonus.InactiveReason ?? "inactive"));
        }

        return lines;
    }

    public void Resolve(EquipResultMessage result)
    {
        Pending.Resolve(result.OperationId);
        // Acceptance clears the banner and rejection explains the code, so the banner always
        // reflects the last resolved command.
        Banner = result.Accepted ? "" : Explain(result.RejectionCode);
        BannerIsError = !result.Accepted;
    }

    /// <summary>
    /// An unknown code is shown verbatim in parentheses; an empty or null code gives an empty
    /// string.
    /// </summary>
    public static string Explain(string code) => code switch
    {
        "slot_occupied" => "That slot is already in use. Take the item off first.",
        "slot_incompatible" => "That item does not go in that slot.",
        "two_handed_conflict" => "A two-handed weapon needs a free off hand.",
        "already_equipped" => "That item is already worn.",
        "instance_not_found" => "You do not have that item.",
        "item_not_equipment" => "That item cannot be worn.",
        "slot_empty" => "Nothing is worn there.",
        "in_encounter" => "You cannot change gear during a run.",
        "operation_id_reused" => "That request was already used.",
        "" or null => "",
        _ => $"That was not allowed ({code}).",
    };
}
