using System;
using System.Collections.Generic;

namespace Quavenia.Domain;

/// <summary>
/// Authoritative committed trade state.
/// Status: Proposed | CounterProposed | Confirmed | Settling | Settled | Declined | Cancelled |
/// Expired | Failed{commit_error}. CloseReason: safety | combat | presence_separated | death |
/// loss_of_control | duplicate | overlap | capability_lost | orphaned | after_settled.
/// </summary>
public sealed record TradeSnapshot(
    Guid TradeId,
    Guid PartyA,
    Guid PartyB,
    string Status,
    int CurrentVersion,
    string CloseReason,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    long Revision,
    TradeTerms Terms,
    IReadOnlyList<Guid> ConfirmedBy);

/// <summary>Outcome of a trade mutation — accepted, replayed, or rejected with reason.</summary>
public sealed record TradeResult(
    Guid TradeId,
    bool Accepted,
    string? RejectionCode,
    TradeSnapshot? Trade,
    bool IsReplay = false)
{
    /// <summary>
    /// An accepted result always carries its snapshot and takes the id from it; a replay is still
    /// accepted.
    /// </summary>
    public static TradeResult Accept(TradeSnapshot trade, bool replay = false) => new(trade.TradeId, true, null, trade, replay);

    /// <summary>
    /// A rejection always carries its code and is never a replay; the snapshot is optional, so the
    /// id comes separately.
    /// </summary>
    public static TradeResult Reject(Guid tradeId, string code, TradeSnapshot? trade = null) =>
        new(tradeId, false, code, trade, false);
}
