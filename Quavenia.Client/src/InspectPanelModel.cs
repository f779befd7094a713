/*
 * Keeps the last inspect reply and renders it as display lines, looking loadout ability ids up in
 * the supplied catalog. A missing or not-found reply yields a single prompt line instead.
 */
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Client;

/// <summary>
/// The inspect panel: read-only knowledge of a nearby character.
/// </summary>
public sealed class InspectPanelModel
{
    public InspectMessage? Latest { get; private set; }

    public void Update(InspectMessage message) => Latest = message;

    public IReadOnlyList<string> Lines(AbilityCatalog catalog)
    {
        if (Latest is null)
        {
            return ["Choose a player to inspect."];
        }

        if (!Latest.Found)
        {
            return ["That player is not nearby."];
        }

        var lines = new List<string> { Latest.DisplayName };
        lines.Add(string.Join(
            " · ",
            Latest.Disciplines.Select(d => $"{ItemTooltip.Titled(d.Discipline)} {d.Level}")));
        lines.Add("Loadout: " + string.Join(
            ", ",
            Latest.Loadout.Select((id, i) => $"{i + 1} {(id is null ? "-" : catalog.Find(id)?.Name ?? id)}")));
        // Ordinal ordering keeps the listing stable whatever order the message sends.
        foreach (var worn in Latest.Worn.OrderBy(w => w.Slot, StringComparer.Ordinal))
        {
            lines.Add(
                $"{EquipmentPanelModel.SlotLabel(worn.Slot)}: {worn.Name} [{worn.RarityName}]"
                + (worn.Perfect ? " PERFECT" : worn.NearTop ? " near-top" : ""));
        }

        if (Latest.Worn.Count == 0)
        {
            lines.Add("Wearing nothing.");
        }

        return lines;
    }
}
