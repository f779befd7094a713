namespace Quavenia.World.Generation;

public sealed record LootSite(long X, long Y, LootSiteKind Kind, LootTier Tier);

// A repeat of LootSiteKind and LootTier with other members; LootNodePlanner.cs holds the copy that LootSites uses.
#if false
public enum LootSiteKind { Chest }
/// <summary>
/// Values follow declaration order, so inserting members shifts any stored numeric tiers.
/// </summary>
public enum LootTier { Ordinary, Special, Priority, Secret }
#endif
