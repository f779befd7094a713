using System.Text.Json.Serialization;
using Quavenia.Domain;

namespace Quavenia.Protocol;

/// <summary>
/// The doomsday state every connected client follows. The state travels as text so the wire
/// does not depend on enum numbering.
/// </summary>
public sealed record DoomsdayStateMessage
{
    /// <summary>Builds the message, rejecting unknown states and out-of-range values.</summary>
    [JsonConstructor]
    public DoomsdayStateMessage(ProtocolVersion protocolVersion, string realmId, string state, int epoch, long secondsToReset, int strain, int shiftHours)
    {
        // The version is checked before any field, so an unsupported version fails there rather
        // than on the field checks.
        LifecycleProtocol.Require(protocolVersion);
        // Ranges: realm id 1 to 32 characters, epoch from 1, strain 0 to 10000, shift 0 to 24
        // hours, and seconds to reset from one day of overrun (-86400) to 31 days (31 × 86400 =
        // 2678400). A null state fails TryParse.
        if (
            realmId is null or { Length: 0 or > 32 }
            || !Enum.TryParse<DoomsdayState>(state, out _)
            || epoch < 1 || secondsToReset is < -86400 or > 2678400
            || strain is < 0 or > 10000
            || shiftHours is < 0 or > ResetRules.MaximumShiftHours)
        {
            throw new ArgumentException("Doomsday state fields are invalid.");
        }

        ProtocolVersion = protocolVersion;
        RealmId = realmId;
        State = state;
        Epoch = epoch;
        SecondsToReset = secondsToReset;
        Strain = strain;
        ShiftHours = shiftHours;
    }

    /// <summary>The protocol version the message was built for.</summary>
    public ProtocolVersion ProtocolVersion { get; }

    /// <summary>The realm the state belongs to.</summary>
    public string RealmId { get; }

    /// <summary>The state as text.</summary>
    public string State { get; }

    /// <summary>The realm's epoch, starting at one.</summary>
    public int Epoch { get; }

    /// <summary>Seconds left until the reset; negative while overrunning.</summary>
    public long SecondsToReset { get; }

    /// <summary>The realm's strain.</summary>
    public int Strain { get; }

    /// <summary>The shift in hours.</summary>
    public int ShiftHours { get; }

    /// <summary>The state as its domain value.</summary>
    public DoomsdayState Parsed => Enum.Parse<DoomsdayState>(State);
}

/// <summary>Irreversible world events the server tells clients by name.</summary>
public sealed record RealmNoticeMessage
{
    /// <summary>Builds the message, rejecting unknown kinds and bad realm identifiers.</summary>
    [JsonConstructor]
    public RealmNoticeMessage(ProtocolVersion protocolVersion, string kind, string realmId)
    {
        LifecycleProtocol.Require(protocolVersion);
        // Only the exact, case-sensitive kind "realm_fell" is accepted; any other kind throws,
        // even with a valid realm.
        if (kind != "realm_fell" || realmId is null or { Length: 0 or > 32 })
        {
            throw new ArgumentException("Realm notice fields are invalid.");
        }

        ProtocolVersion = protocolVersion;
        Kind = kind;
        RealmId = realmId;
    }

    /// <summary>The protocol version the message was built for.</summary>
    public ProtocolVersion ProtocolVersion { get; }

    /// <summary>The kind of event.</summary>
    public string Kind { get; }

    /// <summary>The realm the event happened in.</summary>
    public string RealmId { get; }
}
