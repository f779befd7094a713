/*
 * Declares immutable positional records for economy data: repair pricing rules, shop stock
 * entries, repair quotes and per-character contribution counts.
 */
namespace Quavenia.Domain;

/// <summary>
/// Record equality compares the list and dictionary by reference, so rules built from separate but
/// identical collections are unequal.
/// </summary>
public sealed record RepairRules(IReadOnlyList<int> GoldPerDurabilityByTier, IReadOnlyDictionary<string, int> RarityPercent, int DurabilityPerBar);
public sealed record ShopEntry(string Id, string Kind, string Definition, int Quantity, int Price);
public sealed record RepairQuote(int Missing, long Gold, string Material, int Bars);
public sealed record ContributionFacts(Guid CharacterId, long DamageDealt, long HealingDone, long DamageMitigated, int RubbleTicks, int Actions, int ActiveTicks);
