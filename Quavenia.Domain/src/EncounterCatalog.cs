/*
 * Keeps encounter definitions keyed by exact, case-sensitive id, with a one-entry default catalog;
 * lookups return null for a null or unknown id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quavenia.Domain;

public sealed class EncounterCatalog
{
    public const string BrokenMineId = "broken_mine";

    public static EncounterCatalog Default { get; } = new(new[]
    {
        new EncounterDefinition(BrokenMineId, 1, "dev_region_2", 5)
    });

    private readonly Dictionary<string, EncounterDefinition> _byId;

    /// <summary>
    /// Two definitions with the same id make ToDictionary throw, so building the catalog fails.
    /// </summary>
    public EncounterCatalog(IEnumerable<EncounterDefinition> definitions) =>
        _byId = definitions.ToDictionary(d => d.EncounterId, StringComparer.Ordinal);

    public EncounterDefinition? Find(string? encounterId) =>
        encounterId is not null && _byId.TryGetValue(encounterId, out var d) ? d : null;
}
