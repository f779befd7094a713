/*
 * Packs the outcome of a party operation: an accepted result with snapshots, or a rejection
 * carrying only a code.
 */
using System;

namespace Quavenia.Domain;

/// <summary>The outcome of one party operation.</summary>
public sealed record PartyResult(
    Guid OperationId,
    bool Accepted,
    string? RejectionCode,
    PartySnapshot? Party,
    EncounterRunSnapshot? Run,
    bool IsReplay = false)
{
    public static PartyResult Accept(Guid operationId, PartySnapshot party, EncounterRunSnapshot? run = null) =>
        new(operationId, true, null, party, run);

    /// <summary>
    /// Both snapshots stay null and IsReplay stays false.
    /// </summary>
    public static PartyResult Reject(Guid operationId, string code) =>
        new(operationId, false, code, null, null);
}
