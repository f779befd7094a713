using Quavenia.Protocol;
using Quavenia.World;

namespace Quavenia.Client;

/// <summary>
/// The liquid the client holds for the chunks around the player, read cell by cell by <see cref="LiquidView"/>: a chunk
/// message replaces that chunk's cells, a delta changes the cells it names in the chunks held, and a cell outside them
/// reads as dry. Plain C#, so it is testable without Godot.
/// </summary>
public sealed class LiquidCells
{
    private readonly Dictionary<ChunkCoordinate, byte[]> _chunks = new();

    public void Apply(LiquidChunkMessage message) => _chunks[message.Key.Coordinate] = message.Decode();

    public void Apply(LiquidDeltaMessage message)
    {
        foreach (var change in message.Changes)
        {
            var tile = new WorldTileCoordinate(change.X, change.Y);
            if (_chunks.TryGetValue(tile.Chunk, out var cells)) cells[Index(tile)] = change.Cell;
        }
    }

    /// <summary>Keeps the chunks of the interest set and drops the rest, as the terrain cache does.</summary>
    public void Keep(IReadOnlySet<ChunkKey> interest)
    {
        var kept = interest.Select(k => k.Coordinate).ToHashSet();
        foreach (var chunk in _chunks.Keys.Where(c => !kept.Contains(c)).ToArray()) _chunks.Remove(chunk);
    }

    /// <summary>The encoded cell (<see cref="LiquidCell"/>) at a world tile; 0 where no chunk is held.</summary>
    public byte CellAt(long x, long y)
    {
        var tile = new WorldTileCoordinate(x, y);
        return _chunks.TryGetValue(tile.Chunk, out var cells) ? cells[Index(tile)] : (byte)0;
    }

    // Cells are row-major within a chunk, as the generator lays them out.
    private static int Index(WorldTileCoordinate tile) => tile.LocalY * ChunkCoordinate.Size + tile.LocalX;
}
