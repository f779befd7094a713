namespace Quavenia.World.Generation;

public sealed record LootSite(long X, long Y, LootSiteKind Kind, LootTier Tier);
