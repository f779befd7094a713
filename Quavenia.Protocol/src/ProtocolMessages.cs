/*
 * Defines the immutable message records exchanged around session admission, region handoff,
 * transfer outcomes and passage entry. SessionReady, RegionHandoffMessage and
 * PassageRequestMessage check their fields in constructors marked for System.Text.Json, so a
 * malformed incoming payload fails during deserialization instead of producing a half-valid
 * object. The handoff and passage messages reject protocol versions whose minor number is below
 * the one their feature requires. The remaining records are positional carriers with no checks.
 */
using Quavenia.Domain;
using Quavenia.World;
using System.Text.Json;

namespace Quavenia.Protocol;

/// <summary>
/// Initial state sent after the verified handshake and before the ordered snapshot.
/// </summary>
public sealed record SessionReady
{
    public long ServerTick { get; }

    public string RegionId { get; }

    public string DevIdentityLabel { get; }

    public string? MovementSettingsJson { get; }

    public long? SpawnPositionXMicroPixels { get; }

    public long? SpawnPositionYMicroPixels { get; }

    public WorldScope? WorldScope { get; }

    public long? RegionEpoch { get; }

    /// <summary>
    /// System.Text.Json builds the record through this constructor, so every range check below also
    /// applies to received JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonConstructor]
    public SessionReady(
        long serverTick,
        string regionId,
        string devIdentityLabel,
        string? movementSettingsJson = null,
        long? spawnPositionXMicroPixels = null,
        long? spawnPositionYMicroPixels = null,
        WorldScope? worldScope = null,
        long? regionEpoch = null)
    {
        // A null epoch passes because the pattern only matches a present value; 0 or any negative
        // epoch throws.
        if (regionEpoch is < 1)
            throw new ArgumentOutOfRangeException(nameof(regionEpoch));
        if (serverTick < 0)
            throw new ArgumentOutOfRangeException(nameof(serverTick));
        // Whitespace-only IDs are rejected as empty; the 64 limit counts UTF-16 characters, not
        // bytes.
        if (string.IsNullOrWhiteSpace(regionId) || regionId.Length > 64)
            throw new ArgumentException("Region ID must contain 1 to 64 characters.", nameof(regionId));
        if (string.IsNullOrWhiteSpace(devIdentityLabel) || devIdentityLabel.Length > 64)
            throw new ArgumentException(
                "Development identity label must contain 1 to 64 characters.",
                nameof(devIdentityLabel));
        // Null means no settings were sent; only a present string is length-limited, at 2048
        // characters.
        if (movementSettingsJson is not null && movementSettingsJson.Length > 2048)
            throw new ArgumentException(
                "Movement settings exceed the development handshake limit.",
                nameof(movementSettingsJson));
        // Coordinates come in pairs: X = 5 with Y = null throws, while both null means no spawn
        // position.
        if (spawnPositionXMicroPixels.HasValue != spawnPositionYMicroPixels.HasValue)
            throw new ArgumentException(
                "A spawn position must provide both coordinates.",
                nameof(spawnPositionXMicroPixels));

        ServerTick = serverTick;
        RegionId = regionId;
        DevIdentityLabel = devIdentityLabel;
        MovementSettingsJson = movementSettingsJson;
        SpawnPositionXMicroPixels = spawnPositionXMicroPixels;
        SpawnPositionYMicroPixels = spawnPositionYMicroPixels;
        WorldScope = worldScope;
        RegionEpoch = regionEpoch;
    }
}

/// <summary>
/// Pairs the two hello messages of a single handshake.
/// </summary>
public sealed record HandshakeDecision(ClientHello ClientHello, ServerHello ServerHello);

/// <summary>
/// Server authorization to continue admission in another live authority.
/// </summary>
public sealed record RegionHandoffMessage
{
    public ProtocolVersion ProtocolVersion { get; }

    public Guid TransferId { get; }

    public string DestinationRegion { get; }

    public string Endpoint { get; }

    public string Token { get; }

    public long DestinationEpoch { get; }

    public bool Redirect { get; }

    [System.Text.Json.Serialization.JsonConstructor]
    public RegionHandoffMessage(
        ProtocolVersion protocolVersion,
        Guid transferId,
        string destinationRegion,
        string endpoint,
        string token,
        long destinationEpoch = 0,
        bool redirect = false)
    {
        ArgumentNullException.ThrowIfNull(protocolVersion);
        // Because && binds tighter than ||, an empty TransferId is rejected only when redirect is
        // false, so a redirect may carry Guid.Empty. A DestinationEpoch of 0, the default, is
        // accepted.
        if (protocolVersion.Minor < HandshakeProtocol.RegionTransferProtocolMinor ||
            transferId == Guid.Empty && !redirect || destinationEpoch < 0 ||
            !RegionIds.IsValidRegion(destinationRegion) || !IsLoopbackEndpoint(endpoint) ||
            !ResumeToken.IsWellFormed(token))
            throw new ArgumentException("Region handoff fields are invalid.");

        ProtocolVersion = protocolVersion;
        TransferId = transferId;
        DestinationRegion = destinationRegion;
        Endpoint = endpoint;
        Token = token;
        DestinationEpoch = destinationEpoch;
        Redirect = redirect;
    }

    public static bool IsLoopbackEndpoint(string? endpoint) =>
        endpoint is not null && endpoint.StartsWith("127.0.0.1:", StringComparison.Ordinal) &&
        int.TryParse(endpoint["127.0.0.1:".Length..], out int port) &&
        port is > 0 and <= ushort.MaxValue;
}

/// <summary>
/// Final result after a destination succeeds or an earlier source admission is restored.
/// </summary>
public sealed record TransferOutcomeMessage(
    ProtocolVersion ProtocolVersion,
    Guid TransferId,
    bool Accepted,
    string Reason);

/// <summary>
/// Client request to leave the current region at a validated boundary.
/// </summary>
public sealed record TransferRequestMessage(ProtocolVersion ProtocolVersion, string DestinationRegion);

/// <summary>
/// Client request to enter a registered passage from its live region.
/// </summary>
public sealed record PassageRequestMessage
{
    public ProtocolVersion ProtocolVersion { get; }

    public string PassageId { get; }

    public Guid RequestId { get; }

    [System.Text.Json.Serialization.JsonConstructor]
    public PassageRequestMessage(
        ProtocolVersion protocolVersion,
        string passageId,
        Guid requestId)
    {
        ArgumentNullException.ThrowIfNull(protocolVersion);
        // The passage ID is checked with the same rule as region IDs, and an empty RequestId is
        // refused.
        if (protocolVersion.Minor < HandshakeProtocol.RegionPassageProtocolMinor ||
            !RegionIds.IsValidRegion(passageId) || requestId == Guid.Empty)
            throw new ArgumentException("Passage request fields are invalid.");

        ProtocolVersion = protocolVersion;
        PassageId = passageId;
        RequestId = requestId;
    }
}
