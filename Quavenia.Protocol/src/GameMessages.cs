using System.Text.Json.Serialization;
using Quavenia.Domain;

namespace Quavenia.Protocol;

public enum MessageType
{
    Hello,
    Welcome,
    Heartbeat,
    Ping,
    Pong,
    PrimaryAction,
    StateDelta,
    Error,
    ConfigurationDownload,
    StarterKitRequest,
    ArtifactDownload,
    Disconnect,
    Snapshot,
    BatchedStateDelta,
    Workshop,
    WorkshopState,
    InspectionRequest,
    InspectionResult,
    Equippable,
    Unequippable,
    ActorSnapshot
}

public sealed record Envelope(ProtocolVersion ProtocolVersion, SessionId SessionId, MessageType MessageType, string Payload);

// A repeat of ClientHello; Hello.cs holds the validated copy that the handshake builds.
#if false
public sealed record ClientHello(
    ProtocolVersion ProtocolVersion,
    PlayerProfile Profile,
    ArtifactHash ConfigurationHash,
    ArtifactHash ArtifactSetHash);
#endif

public sealed record ServerWelcome(ProtocolVersion ProtocolVersion, SessionId SessionId, ServerCapabilities Capabilities);

public sealed record WorkshopRequest(ProtocolVersion ProtocolVersion, string Mode, Quavenia.Inventory.WorkshopCommand Command);

public sealed record WorkshopResponse(
    ProtocolVersion ProtocolVersion,
    Quavenia.Inventory.WorkshopState State,
    Quavenia.Inventory.WorkshopPreview Preview,
    Quavenia.Inventory.WorkshopResult Result,
    string? Error = null);

public sealed record EquipmentAppearance(string SessionId, string MainHandVisual);

public sealed record ActorSnapshot
{
    [JsonConstructor]
    public ActorSnapshot(
        string actorId,
        long positionXMicroPixels,
        long positionYMicroPixels,
        long velocityXMicroPixelsPerSecond,
        long velocityYMicroPixelsPerSecond,
        bool isGrounded)
    {
        // Whitespace-only IDs are rejected. Length counts UTF-16 code units.
        if (string.IsNullOrWhiteSpace(actorId) || actorId.Length > 64)
        {
            throw new ArgumentException(
                "Actor ID must contain 1 to 64 characters.",
                nameof(actorId));
        }

        ActorId = actorId;
        PositionXMicroPixels = positionXMicroPixels;
        PositionYMicroPixels = positionYMicroPixels;
        VelocityXMicroPixelsPerSecond = velocityXMicroPixelsPerSecond;
        VelocityYMicroPixelsPerSecond = velocityYMicroPixelsPerSecond;
        IsGrounded = isGrounded;
    }

    /// <summary>Actor identifier, unique within a snapshot.</summary>
    public string ActorId { get; }

    /// <summary>Position X in micro-pixels.</summary>
    public long PositionXMicroPixels { get; }

    /// <summary>Position Y in micro-pixels.</summary>
    public long PositionYMicroPixels { get; }

    /// <summary>Velocity X in micro-pixels per second.</summary>
    public long VelocityXMicroPixelsPerSecond { get; }

    /// <summary>Velocity Y in micro-pixels per second.</summary>
    public long VelocityYMicroPixelsPerSecond { get; }

    /// <summary>Whether this actor is currently grounded.</summary>
    public bool IsGrounded { get; }
}

public sealed record WorldMovementSnapshot
{
    public const int MaximumActorCount = 16;

    /// <summary>
    /// JSON deserialization goes through this constructor, so a malformed payload throws instead of
    /// producing an invalid snapshot.
    /// </summary>
    [JsonConstructor]
    public WorldMovementSnapshot(
        ProtocolVersion protocolVersion,
        long serverTick,
        IReadOnlyList<ActorSnapshot> actors)
    {
        ArgumentNullException.ThrowIfNull(protocolVersion);
        ArgumentNullException.ThrowIfNull(actors);

        // The major version must equal the current major exactly, even when the sender's is
        // higher. The minor version must be at least 4, so x.3 fails and x.4 or x.9 passes.
        if (protocolVersion.Major != HandshakeProtocol.CurrentVersion.Major || protocolVersion.Minor < HandshakeProtocol.RemoteMovementSnapshotProtocolMinor)
        {
            throw new ArgumentException("World movement snapshots require protocol 1.4 or newer.", nameof(protocolVersion));
        }

        // Ticks start at 1, so zero and negative values are rejected.
        if (serverTick <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(serverTick));
        }

        // An empty actor list is allowed. Sixteen actors pass and seventeen throw.
        if (actors.Count > MaximumActorCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(actors),
                $"A movement snapshot cannot exceed {MaximumActorCount} actors.");
        }

        // Validation and storage use this copy, so later changes to the caller's list cannot slip
        // past the checks or alter Actors.
        var copied = actors.ToArray();
        // The null test runs first and || short-circuits, so ActorId is read only once every entry
        // is known to be non-null. Ordinal comparison means IDs differing only in case count as
        // distinct.
        if (copied.Any(actor => actor is null) || copied.Select(actor => actor.ActorId).Distinct(StringComparer.Ordinal).Count() != copied.Length)
        {
            throw new ArgumentException("A movement snapshot must contain non-null actors with unique IDs.", nameof(actors));
        }

        ProtocolVersion = protocolVersion;
        ServerTick = serverTick;
        Actors = Array.AsReadOnly(copied);
    }

    public ProtocolVersion ProtocolVersion { get; }

    /// <summary>Server tick counter.</summary>
    public long ServerTick { get; }

    /// <summary>All actors in the snapshot.</summary>
    public IReadOnlyList<ActorSnapshot> Actors { get; }
}
