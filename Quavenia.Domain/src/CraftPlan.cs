/*
 * Immutable crafting recipe record with a derived identity string.
 */
namespace Quavenia.Domain;

public sealed record CraftPlan(string ItemId, string Rarity, int Tier, int Size, IReadOnlyDictionary<string,int> Ingredients, int RequiredLevel, int TimerSeconds, string Station, string Attachment, long GoldFee, int XpFactor)
{
    /// <summary>
    /// Sorting ingredient keys ordinally makes the string independent of dictionary order; tier,
    /// size and fees don't affect it.
    /// </summary>
    public string Fingerprint => ItemId + "|" + Rarity + "|" + string.Join(",", Ingredients.OrderBy(i => i.Key, StringComparer.Ordinal).Select(i => $"{i.Key}={i.Value}"));
}
