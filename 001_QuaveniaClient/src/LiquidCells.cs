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
    private const int Size = WorldGeometry.ChunkSizeTiles;
    private readonly Dictionary<(long X, long Y), byte[]> _chunks = new();

    public void Apply(LiquidChunkMessage message) => _chunks[(message.Key.ChunkX, message.Key.ChunkY)] = message.Decode();

    public void Apply(LiquidDeltaMessage message)
    {
        foreach (var change in message.Changes)
            if (_chunks.TryGetValue(Chunk(change.X, change.Y), out var cells)) cells[Index(change.X, change.Y)] = change.Cell;
    }

    /// <summary>Keeps the chunks of the interest set and drops the rest, as the terrain cache does.</summary>
    public void Keep(IReadOnlySet<ChunkKey> interest)
    {
        foreach (var chunk in _chunks.Keys.Where(c => !interest.Any(k => (k.ChunkX, k.ChunkY) == c)).ToArray()) _chunks.Remove(chunk);
    }

    /// <summary>The encoded cell (<see cref="LiquidCell"/>) at a world tile; 0 where no chunk is held.</summary>
    public byte CellAt(long x, long y) => _chunks.TryGetValue(Chunk(x, y), out var cells) ? cells[Index(x, y)] : (byte)0;

    private static (long, long) Chunk(long x, long y) => (WorldGeometry.FloorDiv(x, Size), WorldGeometry.FloorDiv(y, Size));

    // Cells are row-major within a chunk, as the generator lays them out.
    private static int Index(long x, long y) => (int)(WorldGeometry.FloorMod(y, Size) * Size + WorldGeometry.FloorMod(x, Size));
}
