using System;
using System.Collections.Generic;

namespace Quavenia.Domain;

/// <summary>
/// One side's offer in a trade. Gold is a non-negative amount; stacks and instances are
/// the party's own canonical ids in a stable sorted order (the caller normalizes). Empty side = Gold 0
/// + no stacks + no instances.
/// </summary>
public sealed record TradeOffer(
    long Gold,
    IReadOnlyList<TradeStackOffer> Stacks,
    IReadOnlyList<Guid> Instances)
{
    public static TradeOffer Empty { get; } = new(0, System.Array.Empty<TradeStackOffer>(), System.Array.Empty<Guid>());

    /// <summary>
    /// Checks contents, not reference, so any offer with zero gold and no stacks or instances
    /// counts as empty.
    /// </summary>
    public bool IsEmpty => Gold == 0 && Stacks.Count == 0 && Instances.Count == 0;
}
