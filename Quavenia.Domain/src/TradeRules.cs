/*
 * Checks a trade offer's limits, puts it in a sorted form, and reduces both parties' offers to one
 * SHA-256 hex string. ValidateOffer returns an error code or null. Normalise sorts stacks and
 * instances. Canonical turns the sorted offer into a string, so two offers with the same contents
 * in a different order give the same string. ComputeHash joins the trade id, version, both parties
 * and both canonical offers, then hashes them.
 */
using System.Security.Cryptography;
using System.Text;

namespace Quavenia.Domain;

/// <summary>Offer validation and content-derived finalisation integrity.</summary>
public static class TradeRules
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    public const int MaximumStackLines = 8;
    public const int MaximumInstances = 8;
    public const int MaximumStackQuantity = 9_999;

    /// <summary>
    /// Returns null when the offer passes and "offer_invalid" on the first failed check. The count
    /// limits are checked before the loops, so an oversized offer is rejected without walking its
    /// stacks.
    /// </summary>
    public static string? ValidateOffer(TradeOffer offer)
    {
        if (offer is null) return "offer_invalid";
        if (offer.Gold is < 0 or > 1_000_000_000_000) return "offer_invalid";
        if (offer.Stacks.Count > MaximumStackLines || offer.Instances.Count > MaximumInstances) return "offer_invalid";
        var stacks = new HashSet<(string, int)>();
        foreach (var s in offer.Stacks)
        {
            if (!GuildStorageRules.ValidDefinition(s.DefinitionId, s.ContentVersion)) return "offer_invalid";
            if (s.Quantity is < 1 or > MaximumStackQuantity) return "offer_invalid";
            // The key is the pair of definition and content version. The same definition at two
            // versions passes, but a repeated pair fails.
            if (!stacks.Add((s.DefinitionId, s.ContentVersion))) return "offer_invalid";
        }
        var instances = new HashSet<Guid>();
        // An empty Guid or any repeated instance id rejects the offer.
        foreach (var id in offer.Instances) if (id == Guid.Empty || !instances.Add(id)) return "offer_invalid";
        return null;
    }

    public static TradeOffer Normalise(TradeOffer offer) => new(
        offer.Gold,
        offer.Stacks.OrderBy(s => s.DefinitionId, StringComparer.Ordinal)
            .ThenBy(s => s.ContentVersion).ToArray(),
        offer.Instances.OrderBy(i => i).ToArray());

    public static string Canonical(TradeOffer offer)
    {
        // Stacks listed as [b, a] and [a, b] both come out as a then b, because sorting happens
        // before formatting.
        var n = Normalise(offer);
        return $"g={n.Gold};s={string.Join(",", n.Stacks.Select(s => $"{s.DefinitionId}:{s.ContentVersion}:{s.Quantity}"))};i={string.Join(",", n.Instances.Select(i => i.ToString("N")))}";
    }

    /// <summary>Content-derived domain-separated terms hash.</summary>
    public static string ComputeHash(Guid tradeId, int version, Guid partyA, Guid partyB, TradeOffer offerA, TradeOffer offerB)
    {
        // Each offer keeps its A or B slot, so swapping the parties or their offers changes the
        // hash.
        var input = $"wbtrade1|{tradeId:N}|{version}|{partyA:N}|{partyB:N}|{Canonical(offerA)}|{Canonical(offerB)}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }
}
