using System;

namespace Quavenia.Domain;

/// <summary>
/// Bind-on-acquire rules for loot.
///
/// <para>Every drop is handled by one of three policies. Picking up a unique-bind item opens
/// a <see cref="TradeWindow"/> during which the finder may still give it away; after that
/// it is soulbound.</para>
///
/// <para>Everything here is time-parameterised and pure: "when was this picked up" goes in,
/// "what can happen to it now" comes out.</para>
/// </summary>
public static class ItemBinding
{
    /// <summary>
    /// How long a picked-up unique-bind item stays tradeable.
    /// </summary>
    public static readonly TimeSpan TradeWindow = TimeSpan.FromHours(1);

    /// <summary>
    /// The inverse of ParsePolicy; the two switches must list the same tokens so a name
    /// round-trips. Values outside the three enum members throw.
    /// </summary>
    public static string PolicyName(BindPolicy policy) => policy switch
    {
        BindPolicy.None => "none",
        BindPolicy.Unique => "unique",
        BindPolicy.Trophy => "trophy",
        _ => throw new ArgumentOutOfRangeException(nameof(policy)),
    };

    /// <summary>Accepts the tokens used in JSON: none / unique / trophy.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Not one of the three tokens.</exception>
    public static BindPolicy ParsePolicy(string name) => name switch
    {
        "none" => BindPolicy.None,
        "unique" => BindPolicy.Unique,
        "trophy" => BindPolicy.Trophy,
        _ => throw new ArgumentOutOfRangeException(nameof(name), "Unknown bind policy."),
    };

    /// <summary>
    /// State of an item at <paramref name="now"/>.
    ///
    /// <para>Unbound items are always <see cref="BindState.Free"/>. Trophies fall straight
    /// through to <see cref="BindState.Bound"/> — they were never tradeable. Only
    /// unique-bind gets a grace window.</para>
    /// </summary>
    /// <exception cref="ArgumentException">
    /// A binding policy, but no pickup time.
    /// </exception>
    public static BindState StateAt(BindPolicy policy, DateTimeOffset? pickedUpAt, DateTimeOffset now)
    {
        // Unbound items skip the pickup check, so a null pickup time is fine for them.
        if (policy == BindPolicy.None)
            return BindState.Free;
        // Checked before the Trophy branch, so a trophy without a pickup time throws here rather
        // than reporting Bound.
        if (pickedUpAt is null)
            throw new ArgumentException("A bound item must record when it was picked up.", nameof(pickedUpAt));
        if (policy == BindPolicy.Trophy)
            return BindState.Bound;

        // Strict less-than: at exactly pickup plus TradeWindow the item is already Bound. Picked
        // up at 12:00, tradeable until 11:59:59.999…, Bound from 13:00.
        return now < pickedUpAt.Value + TradeWindow ? BindState.TradeWindow : BindState.Bound;
    }

    /// <summary>
    /// When an item stops being tradeable: <c>null</c> for unbound items or a missing pickup
    /// time, the pickup time itself for trophies, and the end of the trade window otherwise.
    /// </summary>
    public static DateTimeOffset? TradeableUntil(BindPolicy policy, DateTimeOffset? pickedUpAt) => policy switch
    {
        BindPolicy.None => null,
        BindPolicy.Trophy => pickedUpAt,
        _ => pickedUpAt is null ? null : pickedUpAt.Value + TradeWindow,
    };

    /// <summary>
    /// TradeWindow and Free both count as tradeable; any state other than Bound passes.
    /// </summary>
    public static bool CanTrade(BindState state) => state != BindState.Bound;

    /// <summary>
    /// Binding details of one instance: its policy, pickup time, current state and trade deadline.
    /// </summary>
    public static ItemBindingInfo Describe(Guid instanceId, BindPolicy policy, DateTimeOffset? pickedUpAt, DateTimeOffset now)
        => new(
            instanceId,
            policy,
            pickedUpAt,
            StateAt(policy, pickedUpAt, now),
            TradeableUntil(policy, pickedUpAt));
}
