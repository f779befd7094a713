/*
 * Checks a party command received over the protocol and turns it into a domain PartyCommand. The
 * constructor, which JSON deserialization also uses, first passes the version to
 * PartyProtocol.RequireParty, then checks each field on its own, then asks ValidateShape whether
 * the filled fields match the kind, throwing ArgumentException on the first failure. ToCommand
 * hands the stored fields on unchanged.
 */
#nullable enable

using System;
using System.Linq;
using System.Text.Json.Serialization;
using Quavenia.Domain;

namespace Quavenia.Protocol;

public sealed record PartyCommandRequest
{
    [JsonConstructor]
    public PartyCommandRequest(
        ProtocolVersion protocolVersion,
        Guid operationId,
        PartyCommandKind kind,
        Guid? partyId,
        Guid? targetCharacterId,
        string? encounterId)
    {
        PartyProtocol.RequireParty(protocolVersion);
        // An encounter id, when given, must be 1 to 64 characters of lowercase ASCII letters,
        // digits or underscores: "cave_2" passes, while "Cave" or "" throws here.
        if (operationId == Guid.Empty
            || !Enum.IsDefined(kind)
            || (encounterId is not null
                && (encounterId.Length is <= 0 or > 64
                    || !encounterId.All(static character =>
                        character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_'))))
        {
            throw new ArgumentException("Party command fields are invalid.");
        }

        // Shape is checked only after the per-field checks, so a malformed encounter id gets the
        // general message rather than a shape message.
        string? shapeError = ValidateShape(
            kind,
            partyId,
            targetCharacterId,
            encounterId);
        if (shapeError is not null)
        {
            throw new ArgumentException(shapeError);
        }

        ProtocolVersion = protocolVersion;
        OperationId = operationId;
        Kind = kind;
        PartyId = partyId;
        TargetCharacterId = targetCharacterId;
        EncounterId = encounterId;
    }

    public ProtocolVersion ProtocolVersion { get; }
    public Guid OperationId { get; }
    public PartyCommandKind Kind { get; }
    public Guid? PartyId { get; }
    public Guid? TargetCharacterId { get; }
    public string? EncounterId { get; }

    public PartyCommand ToCommand() => new(
        OperationId,
        Kind,
        PartyId,
        TargetCharacterId,
        EncounterId);

    private static string? ValidateShape(
        PartyCommandKind kind,
        Guid? partyId,
        Guid? targetCharacterId,
        string? encounterId)
    {
        // An empty Guid would count as absent here, yet the check below rejects it outright, so
        // only null ids end up absent.
        bool hasParty = partyId is { } party && party != Guid.Empty;
        bool hasTarget = targetCharacterId is { } target && target != Guid.Empty;
        bool hasEncounter = !string.IsNullOrWhiteSpace(encounterId);

        // A null id compares unequal to Guid.Empty, so only a supplied empty id is rejected.
        if (partyId == Guid.Empty || targetCharacterId == Guid.Empty)
        {
            return "Party command ids must not be empty.";
        }

        // Each kind takes exactly one field set and nothing more: Invite and Kick need only a
        // target, Accept only a party.
        bool fits = kind switch
        {
            PartyCommandKind.Create or PartyCommandKind.Leave or PartyCommandKind.Disband =>
                !hasParty && !hasTarget && !hasEncounter,
            PartyCommandKind.Invite or PartyCommandKind.Kick =>
                hasTarget && !hasParty && !hasEncounter,
            PartyCommandKind.Accept =>
                hasParty && !hasTarget && !hasEncounter,
            PartyCommandKind.EnterEncounter =>
                hasEncounter && !hasParty && !hasTarget,
            _ => false,
        };

        return fits ? null : "Party command fields do not fit the command.";
    }
}
