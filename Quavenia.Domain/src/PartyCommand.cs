using System;

namespace Quavenia.Domain;

/// <summary>
/// One party operation.
/// </summary>
public sealed record PartyCommand(
    Guid OperationId,
    PartyCommandKind Kind,
    Guid? PartyId = null,
    Guid? TargetCharacterId = null,
    string? EncounterId = null);
