/*
 * Immutable records for a craft grade's requirements and for an attachment recipe whose
 * ingredients map names to counts.
 */
using System.Collections.Generic;

namespace Quavenia.Domain;

public sealed record CraftGrade
{
    public required string Rarity { get; init; }
    public int Level { get; init; }
    public int Essence { get; init; }
    public int Catalyst { get; init; }
    public int Biome { get; init; }
    public int TimerSeconds { get; init; }
    public required string Station { get; init; }
    /// <summary>
    /// Unlike Rarity and Station, which must be set, Attachment and XpFactor default to empty and 1
    /// when omitted.
    /// </summary>
    public string Attachment { get; init; } = "";
    public int XpFactor { get; init; } = 1;
}

public sealed record AttachmentRecipe(string Id, int Level, IReadOnlyDictionary<string, int> Ingredients);
