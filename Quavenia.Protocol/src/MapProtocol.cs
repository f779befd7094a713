using System.Text.Json;
using System.Text.Json.Serialization;
using Quavenia.World;

namespace Quavenia.Protocol;

/// <summary>
/// A block of resident liquid. Runs keep the message small: each pair covers up to 256 equal
/// cells. Decoding validates, so a corrupt message cannot write outside the chunk.
/// </summary>
public sealed record LiquidChunkMessage(ProtocolVersion ProtocolVersion, ChunkKey Key, byte[] Runs)
{
    /// <summary>Run-length encodes a chunk's cells.</summary>
    public static LiquidChunkMessage From(ProtocolVersion version, ChunkKey key, byte[] cells)
    {
        var runs = new List<byte>();
        var index = 0;
        while (index < cells.Length)
        {
            var cell = cells[index];
            var length = 1;
            // Capped at 256 because the length is stored minus one in a byte; 300 equal cells
            // become runs of 256 and 44.
            while (index + length < cells.Length && cells[index + length] == cell && length < 256)
            {
                length += 1;
            }

            runs.Add(cell);
            // Storing length minus one lets a byte cover 1 to 256 and leaves no way to write an
            // empty run.
            runs.Add((byte)(length - 1));
            index += length;
        }

        return new(version, key, [.. runs]);
    }

    /// <summary>Expands the runs back into cells, or throws when they do not cover the chunk.</summary>
    public byte[] Decode()
    {
        // Half of MaximumBytes is 8192 bytes, or 4096 pairs, enough for a chunk of single-cell
        // runs. An odd count would leave a cell without its length.
        if (Runs is null || Runs.Length % 2 != 0 || Runs.Length > MapProtocol.MaximumBytes / 2)
        {
            throw new ArgumentException("Liquid runs are malformed.");
        }

        var cells = new byte[WorldGeometry.CellsPerChunk];
        var position = 0;
        for (var index = 0; index < Runs.Length; index += 2)
        {
            var length = Runs[index + 1] + 1;
            // Checked before filling, so a bad run throws this message instead of writing past the
            // 4096 cells.
            if (!LiquidCell.IsValid(Runs[index]) || position + length > cells.Length)
            {
                throw new ArgumentException("Liquid runs exceed a chunk or contain an invalid cell.");
            }

            Array.Fill(cells, Runs[index], position, length);
            position += length;
        }

        // Runs that stop short would leave zeroed cells; empty runs fail here too, since position
        // stays 0.
        if (position != cells.Length)
        {
            throw new ArgumentException("Liquid runs do not cover the chunk.");
        }

        return cells;
    }
}

/// <summary>One liquid cell the simulation changed between two samples.</summary>
public sealed record LiquidCellChange(long X, long Y, byte Cell);

/// <summary>The cells that changed since the last sample, stamped with its tick.</summary>
public sealed record LiquidDeltaMessage(ProtocolVersion ProtocolVersion, long ServerTick, LiquidCellChange[] Changes)
{
    /// <summary>Backpressure bound.</summary>
    public const int MaximumChanges = 4096;
}

/// <summary>Keeps the map messages inside the shared protocol version range.</summary>
public static class MapProtocol
{
    /// <summary>Largest encoded message.</summary>
    public const int MaximumBytes = 16384;

    /// <summary>Chunk-request bound.</summary>
    public const int MaximumCells = 40000;

    /// <summary>Rejects versions before protocol minor 25 so their reader never meets these messages.</summary>
    public static void Require(ProtocolVersion version)
    {
        // A different major is rejected whatever its minor.
        if (version is null || version.Major != HandshakeProtocol.CurrentVersion.Major || version.Minor < 25)
        {
            throw new ArgumentException("Map messages require protocol 1.25 or later.");
        }
    }
}

/// <summary>Asks the server for the liquid of the chunks around the player.</summary>
public sealed record MapRequest
{
    /// <summary>Builds the request, rejecting a protocol older than its own.</summary>
    [JsonConstructor]
    public MapRequest(ProtocolVersion protocolVersion)
    {
        MapProtocol.Require(protocolVersion);
        ProtocolVersion = protocolVersion;
    }

    /// <summary>The protocol version the request was built for.</summary>
    public ProtocolVersion ProtocolVersion { get; }
}
