using System;

namespace Quavenia.Domain;

/// <summary>
/// One version of a trade's terms (§3.3.11): both parties' offers plus provenance.
/// </summary>
public sealed record TradeTerms(
    int Version,
    string Hash,
    TradeOffer OfferA,
    TradeOffer OfferB,
    Guid CreatedByCharacterId,
    DateTimeOffset CreatedAt);
