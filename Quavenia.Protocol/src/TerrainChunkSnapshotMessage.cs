using System.Text.Json.Serialization;
using Quavenia.World;

namespace Quavenia.Protocol;

public sealed record TerrainChunkSnapshotMessage {
    [JsonConstructor]
    public TerrainChunkSnapshotMessage(ProtocolVersion protocolVersion,
        ChunkKey key, long revision, byte[]? foreground,
        byte[]? background, string? contentHash) {
        // The version is checked first, so an old client fails before any chunk data is examined.
        WorldInterestRequest.RequireTerrainProtocol(protocolVersion);
        var snapshot = new TerrainChunkSnapshot(key, revision, foreground, background,
            contentHash);
        ProtocolVersion = protocolVersion;
        Key = key;
        Revision = revision;
        // Key and Revision come from the arguments, but the arrays and hash come from the
        // constructed snapshot.
        Foreground = snapshot.Foreground;
        Background = snapshot.Background;
        ContentHash = snapshot.ContentHash;
    }

    public ProtocolVersion ProtocolVersion { get; }
    public ChunkKey Key { get; }
    public long Revision { get; }
    public byte[] Foreground { get; }
    public byte[] Background { get; }
    public string ContentHash { get; }

    public TerrainChunkSnapshot ToDomainSnapshot() => new(Key, Revision,
        Foreground, Background, ContentHash);

    public static TerrainChunkSnapshotMessage From(ProtocolVersion protocolVersion,
        TerrainChunkSnapshot snapshot) => new(protocolVersion, snapshot.Key,
        snapshot.Revision, snapshot.Foreground, snapshot.Background,
        snapshot.ContentHash);
}
