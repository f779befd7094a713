/*
 * Checks that liquid chunks and discovered-map grids, both sent as packed payloads, decode after a
 * wire trip to exactly what was encoded. It also checks that the message constructors or Decode
 * refuse payloads that break their packing rules.
 */
using Quavenia.Domain;
using Quavenia.Protocol;
using Quavenia.World;

namespace Quavenia.Tests.Protocol;

public class MapTests
{
    [Fact]
    public void P8_LiquidRunsAndTheDiscoveredMapDecodeToWhatWasSent()
    {
        var cells = new byte[4096];
        // 300 equal water cells at the start and one lava cell at index 4095 leave a long run of
        // empty cells in between.
        Array.Fill(cells, LiquidCell.Encode(LiquidKind.Water, 8), 0, 300);
        cells[4095] = LiquidCell.Encode(LiquidKind.Lava, 3);
        var liquid = Wire.Trip(LiquidChunkMessage.From(Wire.V, new ChunkKey(new WorldScope("hub", "first_landing", 7, 4), 0, 0), cells));
        // The second run byte must be 255, the largest a byte holds. So a 300-cell run is split
        // rather than stored as one entry.
        Assert.Equal((byte)255, liquid.Runs[1]);
        Assert.Equal(cells, liquid.Decode());

        MapCellClass[] classes = [MapCellClass.Air, MapCellClass.Solid, MapCellClass.Undiscovered, MapCellClass.Mixed, MapCellClass.Solid, MapCellClass.Air, MapCellClass.Mixed];
        var map = Wire.Trip(MapStateMessage.From(Wire.V, "first_landing", new MapDiscovery(-64, 32, 7, 1, classes), 3, 0));
        Assert.Equal(classes, Enumerable.Range(0, 7).Select(column => map.At(column, 0)));
        // Reads past the 7-wide, 1-high grid, on either axis, report Undiscovered rather than
        // throwing.
        Assert.Equal((MapCellClass.Undiscovered, MapCellClass.Undiscovered), (map.At(7, 0), map.At(0, -1)));
    }

    [Fact]
    public void P8_MalformedLiquidRunsAndMapCellsAreRefused()
    {
        var key = new ChunkKey(new WorldScope("hub", "first_landing", 7, 4), 0, 0);
        // The first two run arrays differ only in their cell byte. The third adds a trailing byte
        // with no partner.
        Assert.Throws<ArgumentException>(() => new LiquidChunkMessage(Wire.V, key, [0, 255]).Decode());
        Assert.Throws<ArgumentException>(() => new LiquidChunkMessage(Wire.V, key, [0x20, 255]).Decode());
        Assert.Throws<ArgumentException>(() => new LiquidChunkMessage(Wire.V, key, [0, 255, 0]).Decode());
        Assert.Throws<ArgumentException>(() => new MapStateMessage(Wire.V, "r", 0, 0, 32, 3, 3, "AAAAAA==", 0, 0));
        // '*' lies outside the Base64 alphabet, so the cell text cannot be read at all.
        Assert.Throws<ArgumentException>(() => new MapStateMessage(Wire.V, "r", 0, 0, 32, 3, 3, "A*A=", 0, 0));
        Assert.Throws<ArgumentException>(() => new MapStateMessage(Wire.V, "r", 0, 0, 32, 3, 3, "AAA=", 3, 0));
    }
}
