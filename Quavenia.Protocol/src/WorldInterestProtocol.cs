/*
 * Client requests for terrain around a chunk and the server's answer. The request allows only
 * radius 1, while the response allows 0 or 1 and caps the chunk count at
 * TerrainWorldService.MaximumInterestChunks. RequireTerrainProtocol is shared with
 * TerrainChunkSnapshotMessage, so both message kinds use the same major-version and
 * ChunkedWorldProtocolMinor gate.
 */
using System.Text.Json.Serialization;
using Quavenia.World;

namespace Quavenia.Protocol;

public sealed record WorldInterestRequest {
    [JsonConstructor]
    public WorldInterestRequest(ProtocolVersion protocolVersion, Guid requestId,
        ChunkCoordinate center, int radiusChunks) {
        RequireTerrainProtocol(protocolVersion);
        if (requestId == Guid.Empty) {
            throw new ArgumentException("Interest request ID cannot be empty.", nameof(requestId));
        }
        // Only a radius of 1 is accepted, so 0 or 2 throw here even though the response type
        // allows 0.
        if (radiusChunks != 1) {
            throw new ArgumentOutOfRangeException(nameof(radiusChunks));
        }
        // This reruns the ChunkCoordinate constructor on the deserialized X and Y so its checks
        // apply to the center. The new value is discarded.
        _ = new ChunkCoordinate(center.X, center.Y);
        ProtocolVersion = protocolVersion;
        RequestId = requestId;
        Center = center;
        RadiusChunks = radiusChunks;
    }

    public ProtocolVersion ProtocolVersion { get; }
    public Guid RequestId { get; }
    public ChunkCoordinate Center { get; }
    public int RadiusChunks { get; }

    /// <summary>
    /// A null version, another major version, or a minor below ChunkedWorldProtocolMinor throws
    /// ArgumentException.
    /// </summary>
    internal static void RequireTerrainProtocol(ProtocolVersion? protocolVersion) {
        if (protocolVersion is null
            || protocolVersion.Major != HandshakeProtocol.CurrentVersion.Major
            || protocolVersion.Minor < HandshakeProtocol.ChunkedWorldProtocolMinor) {
            throw new ArgumentException("Terrain messages require protocol 1.5 or newer.",
                nameof(protocolVersion));
        }
    }
}

public sealed record WorldInterestResponse {
    [JsonConstructor]
    public WorldInterestResponse(ProtocolVersion protocolVersion, Guid requestId, bool accepted,
        string? rejectionCode, ChunkCoordinate center, int radiusChunks,
        int chunkCount) {
        WorldInterestRequest.RequireTerrainProtocol(protocolVersion);
        // A radius of 0 or 1 passes, while -1 or 2 fails. A chunkCount of 0 is allowed, which fits
        // a rejected interest with no chunks.
        if (requestId == Guid.Empty || radiusChunks is < 0 or > 1
            || chunkCount is < 0 or > TerrainWorldService.MaximumInterestChunks) {
            throw new ArgumentException("World interest response fields are invalid.");
        }
        // This pairs accepted with a blank or missing code. Accepted with null passes, and
        // rejected with "busy" passes. Rejected with null or "  " throws, and accepted with "busy"
        // throws. The code's format is not checked with IsId here.
        if (accepted != string.IsNullOrWhiteSpace(rejectionCode)) {
            throw new ArgumentException(
                "Accepted interest has no rejection code; rejected interest has one.",
                nameof(rejectionCode));
        }
        ProtocolVersion = protocolVersion;
        RequestId = requestId;
        Accepted = accepted;
        RejectionCode = rejectionCode;
        Center = center;
        RadiusChunks = radiusChunks;
        ChunkCount = chunkCount;
    }

    public ProtocolVersion ProtocolVersion { get; }
    public Guid RequestId { get; }
    public bool Accepted { get; }
    public string? RejectionCode { get; }
    public ChunkCoordinate Center { get; }
    public int RadiusChunks { get; }
    public int ChunkCount { get; }
}
