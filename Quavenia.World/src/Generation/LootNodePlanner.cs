/*
 * Byte-sized codes for loot site kinds and loot tiers; with no explicit values, Ruin and Surface
 * are 0.
 */
namespace Quavenia.World.Generation;

public enum LootSiteKind : byte { Ruin, Wreck, Cave }
public enum LootTier : byte { Surface, Coast, Upper, Deep, Underdeep }
