using System;

namespace Quavenia.Domain;

/// <summary>
/// One version of a trade's terms: both parties' offers plus provenance.
/// </summary>
public sealed record TradeTerms(
    int Version,
    string Hash,
    TradeOffer OfferA,
    TradeOffer OfferB,
    Guid CreatedByCharacterId,
    DateTimeOffset CreatedAt);
