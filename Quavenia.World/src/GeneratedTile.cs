/*
 * Immutable generated tile: foreground and background terrain kinds plus a protection flag.
 */
namespace Quavenia.World;

public readonly record struct GeneratedTile(TerrainTileKind Foreground, TerrainTileKind Background, bool IsProtected);
