/*
 * Checks that the client's liquid cells store whole liquid chunks received as messages. Deltas
 * change only chunks already held. Keep drops every chunk outside the given set.
 */
using Quavenia.Client;
using Quavenia.Protocol;
using Quavenia.Tests.Protocol;
using Quavenia.World;

namespace Quavenia.Tests.Client;

public sealed class C4_LiquidTests
{
    [Fact]
    public void C4_LiquidCells_HoldTheChunksSentAndTheirDeltas()
    {
        var scope = new WorldScope("hub", "first_landing", 7, 4);
        var water = LiquidCell.Encode(LiquidKind.Water, 8);
        var lava = LiquidCell.Encode(LiquidKind.Lava, 3);
        var cells = new byte[WorldGeometry.CellsPerChunk];
        cells[63 * 64] = water; // local (0, 63) of chunk (-1, 0) is world tile (-64, 63)
        var liquids = new LiquidCells();
        liquids.Apply(Wire.Trip(LiquidChunkMessage.From(Wire.V, new ChunkKey(scope, -1, 0), cells)));
        // The neighbouring tile, (-63, 63), holds no liquid.
        Assert.Equal((water, 0), (liquids.CellAt(-64, 63), liquids.CellAt(-63, 63)));

        liquids.Apply(Wire.Trip(new LiquidDeltaMessage(Wire.V, 9, [new(-1, 0, lava), new(0, 0, lava)])));
        Assert.Equal((lava, 0), (liquids.CellAt(-1, 0), liquids.CellAt(0, 0))); // chunk (0, 0) is not held

        // Keeping only chunk (0, 0) drops chunk (-1, 0), so the water at (-64, 63) reads 0.
        liquids.Keep(new HashSet<ChunkKey> { new(scope, 0, 0) });
        Assert.Equal(0, liquids.CellAt(-64, 63));
    }
}
