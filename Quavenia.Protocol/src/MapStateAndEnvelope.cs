/*
 * Defines two immutable wire records whose JSON constructors check every field, so deserializing
 * an out-of-range value throws instead of producing an object. MapStateMessage carries a window of
 * discovered map cells as base64 text, packed at 2 bits per cell and four cells per byte. From
 * packs a MapDiscovery into that form, and At reads one cell back out. MessageEnvelope wraps a
 * payload string with a version, a message type, an id, a session sequence and an optional server
 * tick. It checks the type's grammar and the payload's UTF-8 size.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Quavenia.Domain;

namespace Quavenia.Protocol;

public sealed record MapStateMessage
{
    [JsonConstructor]
    public MapStateMessage(ProtocolVersion protocolVersion, string regionId, long minTileX, long minTileY, int cellTiles, int columns, int rows, string cells, int playerColumn, int playerRow)
    {
        MapProtocol.Require(protocolVersion);
        // CellTiles must be exactly 32, the same constant From passes. Player coordinates may be
        // -1 at the low end. With each side capped at 1000, columns * rows is at most 1,000,000
        // and cannot overflow int.
        if (regionId is null || regionId.Length is 0 or > 64 || cellTiles != 32 || columns is < 1 or > 1000 ||
            rows is < 1 or > 1000 || columns * rows > MapProtocol.MaximumCells || Math.Abs(minTileX) > 100_000 || Math.Abs(minTileY) > 100_000 ||
            playerColumn < -1 || playerColumn >= columns || playerRow < -1 || playerRow >= rows || cells is null)
        {
            throw new ArgumentException("Map fields are invalid.");
        }
        byte[] packed;
        try { packed = Convert.FromBase64String(cells); } catch (FormatException) { throw new ArgumentException("Map cells are not valid base64."); }
        // Four cells per byte, rounded up: for example, 10 columns × 3 rows = 30 cells, and (30 +
        // 3) / 4 = 8 bytes.
        if (packed.Length != (columns * rows + 3) / 4) throw new ArgumentException("Map cells have the wrong size.");
        (ProtocolVersion, RegionId, MinTileX, MinTileY, CellTiles, Columns, Rows, Cells, PlayerColumn, PlayerRow) = (protocolVersion, regionId, minTileX, minTileY, cellTiles, columns, rows, cells, playerColumn, playerRow);
    }

    public ProtocolVersion ProtocolVersion { get; }
    public string RegionId { get; }
    public long MinTileX { get; }
    public long MinTileY { get; }
    public int CellTiles { get; }
    public int Columns { get; }
    public int Rows { get; }
    public string Cells { get; }
    public int PlayerColumn { get; }
    public int PlayerRow { get; }

    public static MapStateMessage From(ProtocolVersion protocol, string regionId, MapDiscovery map, int playerColumn, int playerRow) =>
        new(protocol, regionId, map.MinTileX, map.MinTileY, 32, map.Columns, map.Rows, Convert.ToBase64String(map.Pack()), playerColumn, playerRow);

    public byte[] Unpack() => Convert.FromBase64String(Cells);

    public MapCellClass At(int column, int row)
    {
        // Out-of-range coordinates read as Undiscovered instead of throwing.
        if (column < 0 || column >= Columns || row < 0 || row >= Rows) return MapCellClass.Undiscovered;
        int index = row * Columns + column;
        // Unpack decodes the whole Cells string again on every call to At.
        byte buffer = Unpack()[index >> 2];
        // Index 6 is in byte 1 with shift (6 & 3) * 2 = 4, so it reads bits 4–5. Lower cell
        // indexes sit in the lower bits of each byte.
        return (MapCellClass)((buffer >> ((index & 3) * 2)) & 3);
    }
}
public sealed record MessageEnvelope
{
    [JsonConstructor]
    public MessageEnvelope(ProtocolVersion protocolVersion, string messageType, Guid messageId, long sessionSequence, long? observedServerTick, string payload)
    {
        ArgumentNullException.ThrowIfNull(protocolVersion);
        if (string.IsNullOrWhiteSpace(messageType) || messageType.Length > 64 || !IsMessageType(messageType))
        {
            throw new ArgumentException("Message type must be lowercase snake_case (1 to 64 characters).", nameof(messageType));
        }
        if (messageId == Guid.Empty)
        {
            throw new ArgumentException("Message ID cannot be empty.", nameof(messageId));
        }
        if (sessionSequence < 0) throw new ArgumentOutOfRangeException(nameof(sessionSequence));
        // A null tick passes, because the pattern matches only non-null negative values.
        if (observedServerTick is < 0) throw new ArgumentOutOfRangeException(nameof(observedServerTick));
        // The limit counts UTF-8 bytes, not chars, so multibyte text reaches it with fewer
        // characters.
        if (payload is null || System.Text.Encoding.UTF8.GetByteCount(payload) > ProtocolCodec.MaximumPayloadBytes)
        {
            throw new ArgumentException("Message payload is missing or exceeds the size limit.", nameof(payload));
        }
        (ProtocolVersion, MessageType, MessageId, SessionSequence, ObservedServerTick, Payload) = (protocolVersion, messageType, messageId, sessionSequence, observedServerTick, payload);
    }

    public ProtocolVersion ProtocolVersion { get; }
    public string MessageType { get; }
    public Guid MessageId { get; }
    public long SessionSequence { get; }
    public long? ObservedServerTick { get; }
    public string Payload { get; }

    [SuppressMessage("Style", "IDE0078", Justification = "Explicit bounded character checks make the wire grammar auditable.")]
    private static bool IsMessageType(string value)
    {
        // Indexing the first character cannot fail, because the constructor rejects null and
        // whitespace-only strings before calling this.
        char first = value[0];
        // "map_state" passes. "Map" and "_x" fail because of the first character.
        return first is >= 'a' and <= 'z' && value.All(character => character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_');
    }
}
