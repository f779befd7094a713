/*
 * Defines the JSON messages for asking for and returning a realm board: a request that carries
 * only a protocol version, and a board of realm cards, each with optional current and next week
 * forecasts. Both board records run their checks inside the JsonConstructor, so System.Text.Json
 * deserialization and direct construction go through the same checks. The board constructor throws
 * ArgumentException on any bad field and checks each week through Valid.
 */
using System.Text.Json.Serialization;

namespace Quavenia.Protocol;

public sealed record RealmBoardRequest
{
    [JsonConstructor]
    public RealmBoardRequest(ProtocolVersion protocolVersion)
    {
        RealmProtocol.Require(protocolVersion);
        ProtocolVersion = protocolVersion;
    }

    public ProtocolVersion ProtocolVersion { get; }
}

/// <summary>
/// The week record checks nothing itself; weeks are checked only when a board carrying them is
/// built.
/// </summary>
public sealed record RealmWeekMessage(
    string Condition,
    IReadOnlyList<string> Modifiers,
    string? RareBiome,
    IReadOnlyList<int> CalmDays,
    int ThreatPips,
    string EliteLevel);

public sealed record RealmCardMessage(
    string RealmId,
    string State,
    int Players,
    int Capacity,
    RealmWeekMessage? Current,
    bool ConditionActiveToday,
    RealmWeekMessage? Next);

public sealed record RealmBoardMessage
{
    [JsonConstructor]
    public RealmBoardMessage(
        ProtocolVersion protocolVersion,
        int dayOfWeek,
        long secondsToReset,
        IReadOnlyList<RealmCardMessage> realms)
    {
        // The version is checked before any field check runs.
        RealmProtocol.Require(protocolVersion);
        // A null realm list or one with more than 8 entries fails the pattern and throws
        // ArgumentException, while an empty list is accepted. Duplicate RealmIds are rejected. A card
        // without a forecast (the hub and home) carries no weeks; a week that is sent must be valid.
        // The reset cap 2678400 is 31 × 86400 seconds.
        if (dayOfWeek is < 0 or > 30 ||
            secondsToReset is < 0 or > 2678400 ||
            realms is not { Count: <= 8 } ||
            realms.Select(r => r.RealmId).Distinct().Count() != realms.Count ||
            realms.Any(r =>
                !RealmProtocol.IsId(r.RealmId) ||
                !RealmProtocol.States.Contains(r.State) ||
                r.Players is < 0 or > 1000 ||
                r.Capacity is < 0 or > 1000 ||
                r.Current is not null && !Valid(r.Current) ||
                r.Next is not null && !Valid(r.Next)))
            throw new ArgumentException("Realm board fields are invalid.");
        ProtocolVersion = protocolVersion;
        DayOfWeek = dayOfWeek;
        SecondsToReset = secondsToReset;
        Realms = realms;
    }

    public ProtocolVersion ProtocolVersion { get; }
    public int DayOfWeek { get; }
    public long SecondsToReset { get; }
    public IReadOnlyList<RealmCardMessage> Realms { get; }

    internal static bool Valid(RealmWeekMessage? w)
    {
        // A null week returns false here. A week needs one or two calm days, each in the same 0 to
        // 30 range as DayOfWeek, and at most two modifiers.
        if (w is null || !RealmProtocol.IsId(w.Condition) ||
            w.Modifiers is not { Count: <= 2 } ||
            !w.Modifiers.All(RealmProtocol.IsId) ||
            w.RareBiome is not null && !RealmProtocol.IsId(w.RareBiome) ||
            w.CalmDays is not { Count: >= 1 and <= 2 } ||
            !w.CalmDays.All(x => x is >= 0 and <= 30) ||
            w.ThreatPips is < 1 or > 5)
            return false;
        // The match is exact and case-sensitive, so "high" passes and "High" fails.
        return w.EliteLevel is "low" or "normal" or "high";
    }
}

/// <summary>
/// Unlike the board records, this record checks none of its values.
/// </summary>
public sealed record RegionLoad(bool Live, int Sessions, int Capacity);
