using Quavenia.Inventory;

namespace Quavenia.Client;

// A repeat of RepairQuote in another shape; RepairQuote.cs holds the copy that RepairRules.Quotes and the inventory screen use.
#if false
/// <summary>What one owned item would cost to mend and whether it can be mended right now.</summary>
/// <param name="Blocked">Why it cannot — "Stand near a Forge." on a sheet, "Needs 1 Iron Ingot." on equipment. Null when it can be mended.</param>
public sealed record RepairQuote(string InstanceId, string DefinitionId, int Durability, int MaximumDurability, int IngotsHave, string Blocked);
#endif

/// <summary>Per-item repair, decided where the item lives (decision: Owned Item Repair).
///
/// A durable item is worn down by its own use — <see cref="BuildingRules.Swing"/> on a sheet,
/// <see cref="CombatRules.Strike"/> and <see cref="CharacterRules.TickNeeds"/> on equipment — and stops working at zero. Repairing
/// is the sink for haste: it is paid in real materials, at the station that suits the item, and it can never make one thing into
/// another, because the server takes the item's own <c>repair_material</c> from the forge's output and charges nothing when there
/// is none (<c>WorkshopRules.Apply</c>). No second catalogue agrees with it; the item already says what mends it.
///
/// An item is only offered at a forge a claim owner has allowed its building rank to withdraw from — the same permission a craft
/// is judged by, and the rules this mirrors are pinned against the spec by DomainParityTests.</summary>
public static class RepairRules
{
    /// <summary>The ingot that mends every forge-repaired item, and what one mend costs.</summary>
    public const string Material = "iron_ingot";
    /// <summary>
    /// The "Needs 1 Iron Ingot." wording assumes this stays at 1.
    /// </summary>
    public const int MaterialCost = 1;

    /// <summary>Every worn item of the forge's that can be mended, with what it would cost. Items at full durability are left out.</summary>
    public static IReadOnlyList<RepairQuote> Quotes(WorkshopState state, int ingotsHave, bool forgeNear) => state?.Items
        .Where(i => i.Output.MaximumDurability > 0 && i.Durability < i.Output.MaximumDurability)
        .Select(i => new RepairQuote(i.InstanceId, i.Output.DefinitionId, i.Durability, i.Output.MaximumDurability, ingotsHave,
            !forgeNear ? "Stand near a Forge." : ingotsHave < MaterialCost ? "Needs 1 Iron Ingot." : null))
        .ToArray() ?? [];

    /// <summary>What to say back: the refusal in the server's words, or what was mended and how far up it got (specification/24).</summary>
    public static string Outcome(WorkshopResult result, int durabilityBefore, WorkshopState after, Func<string, string> name)
    {
        // A refusal is shown in the shared rejection wording with a leading mark.
        if (!result.Accepted) return $"× {ServiceText.Explain(result.Rejection)}";
        // The item is found again by the result's entity id. If it has gone from the new state,
        // only a bare confirmation is shown.
        var repaired = after?.Items.FirstOrDefault(i => i.InstanceId == result.EntityId);
        return repaired is null
            ? "Repaired."
            : $"Repaired {name(repaired.Output.DefinitionId)}: {durabilityBefore} → {repaired.Durability}/{repaired.Output.MaximumDurability}";
    }
}
