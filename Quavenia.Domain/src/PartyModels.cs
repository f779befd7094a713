namespace Quavenia.Domain;

/// <summary>
/// The read-side aggregate the party facade returns: the party plus its current
/// run (if any) and outstanding invitations.
/// </summary>
public sealed record PartyView(
    PartySnapshot Party,
    EncounterRunSnapshot? Run,
    IReadOnlyList<PartyInvitation> Invitations);

/// <summary>
/// What a character gets back when asking to resume an encounter run after a
/// disconnect.
/// </summary>
public sealed record EncounterReconnect(
    ReconnectOutcome Outcome,
    EncounterRunSnapshot? Run);

/// <summary>
/// One immutable entry of a party's audit trail.
/// </summary>
public sealed record PartyAuditEntry(
    long AuditId,
    Guid PartyId,
    DateTimeOffset OccurredAt,
    string Action,
    Guid? ActorCharacterId,
    Guid? TargetCharacterId,
    Guid? RunId,
    Guid? OperationId,
    string? Detail = null);
