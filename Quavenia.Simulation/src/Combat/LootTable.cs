using System;
using System.Collections.Generic;
using System.Linq;

namespace Quavenia.Simulation.Combat;

/// <summary>One loot-table entry: an item and how many.</summary>
public sealed record LootSettings(string Item, int Quantity);

/// <summary>An enemy kind's loot table; equality is the entries compared in order.</summary>
public sealed class LootTable : System.Collections.ObjectModel.Collection<LootSettings>, IEquatable<LootTable>
{
    /// <summary>Builds an empty table.</summary>
    public LootTable()
    {
    }

    /// <summary>Builds a table over the given entries, in order.</summary>
    public LootTable(IEnumerable<LootSettings> entries)
    {
        // Entries are read once and kept in source order, which Equals and GetHashCode depend on;
        // a null sequence throws here.
        foreach (LootSettings entry in entries)
        {
            // Duplicates stay as separate entries, and each one compares by item and quantity
            // because LootSettings is a record.
            Add(entry);
        }
    }

    /// <summary>True when both tables hold the same entries in the same order.</summary>
    public bool Equals(LootTable? other) => other is not null && this.SequenceEqual(other);

    /// <summary>True when obj is a LootTable with the same entries in the same order.</summary>
    public override bool Equals(object? obj) => Equals(obj as LootTable);

    /// <summary>A hash over the entries in order, consistent with Equals.</summary>
    public override int GetHashCode() => this.Aggregate(17, (hash, entry) => HashCode.Combine(hash, entry));
}
