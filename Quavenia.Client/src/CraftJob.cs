/*
 * Immutable positional records that carry crafting jobs, craft actions, recipes and shop listings,
 * and compare equal when all their fields match.
 */
using System;

namespace Quavenia.Client;

public sealed record CraftJobRow(Guid CraftId, string Name, long ReadyInSeconds,
    string Text, bool Ready);
public sealed record CraftAction(string Action, string Id, string Rarity, Guid StationId);
public sealed record CraftRecipeRow(string Id, string Kind, string Name, int Tier, string Status);
public sealed record ShopRow(string Id, string Name, string Kind, int Price, int Quantity,
    bool CanAfford, bool AtShop);
