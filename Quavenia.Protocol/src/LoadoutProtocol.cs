/*
 * Defines the loadout exchange: a state snapshot, a set request carrying an operation id and six
 * proposed slots, and a result that pairs that operation id with an accept-or-reject outcome and
 * the resulting state. Each constructor first calls CharacterProtocol.Require on the protocol
 * version, then throws ArgumentException on malformed fields, so JSON deserialization through the
 * JsonConstructor runs the same checks. WornItemMessage is a plain pair with no validation.
 */
using System.Text.Json.Serialization;
namespace Quavenia.Protocol;

// The character's hotbar loadout: six positional slots, each an item
// instance id or null (empty). No id may occupy two slots.
public sealed record LoadoutStateMessage
{
    [JsonConstructor]
    public LoadoutStateMessage(
        ProtocolVersion protocolVersion,
        long revision,
        bool isDefault,
        IReadOnlyList<string?> slots,
        IReadOnlyList<string> dropped)
    {
        CharacterProtocol.Require(protocolVersion);
        // Slots must hold exactly six positions, and Dropped may hold zero to six ids; every
        // non-null entry in either list must pass CharacterProtocol.IsId.
        if (revision < 0
            || slots is null
            || slots.Count != 6
            || dropped is null
            || dropped.Count > 6
            || slots.Any(s => s is not null && !CharacterProtocol.IsId(s))
            || dropped.Any(d => !CharacterProtocol.IsId(d))
            || slots.Count(s => s is not null) != slots.Where(s => s is not null).Distinct().Count())
            throw new ArgumentException("Loadout state fields are invalid.");
        ProtocolVersion = protocolVersion;
        Revision = revision;
        IsDefault = isDefault;
        Slots = slots;
        Dropped = dropped;
    }

    public ProtocolVersion ProtocolVersion { get; }

    public long Revision { get; }

    public bool IsDefault { get; }

    public IReadOnlyList<string?> Slots { get; }

    public IReadOnlyList<string> Dropped { get; }
}

public sealed record LoadoutSetRequest
{
    [JsonConstructor]
    public LoadoutSetRequest(
        ProtocolVersion protocolVersion,
        Guid operationId,
        IReadOnlyList<string?> slots)
    {
        CharacterProtocol.Require(protocolVersion);
        // Only the shape and id format are checked here; unlike the state constructor, a request
        // naming one id in two slots still constructs.
        if (operationId == Guid.Empty
            || slots is null
            || slots.Count != 6
            || slots.Any(s => s is not null && !CharacterProtocol.IsId(s)))
            throw new ArgumentException("Loadout request fields are invalid.");
        ProtocolVersion = protocolVersion;
        OperationId = operationId;
        Slots = slots;
    }

    public ProtocolVersion ProtocolVersion { get; }

    public Guid OperationId { get; }

    public IReadOnlyList<string?> Slots { get; }
}

public sealed record LoadoutSetResultMessage
{
    [JsonConstructor]
    public LoadoutSetResultMessage(
        ProtocolVersion protocolVersion,
        Guid operationId,
        bool accepted,
        string? rejectionCode,
        bool isReplay,
        LoadoutStateMessage state)
    {
        CharacterProtocol.Require(protocolVersion);
        // Accepted and RejectionCode must agree: an accepted result needs a null code, and a
        // rejected one needs a non-null code that passes IsId. IsReplay is not tied to either.
        if (operationId == Guid.Empty
            || accepted != (rejectionCode is null)
            || (rejectionCode is not null && !CharacterProtocol.IsId(rejectionCode)))
            throw new ArgumentException("Loadout result fields are invalid.");
        ProtocolVersion = protocolVersion;
        OperationId = operationId;
        Accepted = accepted;
        RejectionCode = rejectionCode;
        IsReplay = isReplay;
        State = state;
    }

    public ProtocolVersion ProtocolVersion { get; }

    public Guid OperationId { get; }

    public bool Accepted { get; }

    public string? RejectionCode { get; }

    public bool IsReplay { get; }

    public LoadoutStateMessage State { get; }
}

// One occupied slot together with its resolved item detail.
public sealed record WornItemMessage(string Slot, ItemDetailMessage Item);
