/*
 * Defines the wire messages for character equipment: a state snapshot of worn items, set bonuses
 * and gear totals, and requests to equip or unequip a slot. Each message constructor first calls
 * CharacterProtocol.Require to reject a missing or incompatible protocol version. It then checks
 * its own fields, using IsId for slot names, and throws ArgumentException before any property is
 * assigned. Because the constructors carry JsonConstructor, System.Text.Json runs the same checks,
 * so an invalid payload fails during deserialization instead of yielding a partly valid object.
 */
using System.Text.Json.Serialization;
using Quavenia.Domain;
using Quavenia.Inventory;

namespace Quavenia.Protocol;

public static class CharacterProtocol
{
    /// <summary>
    /// Tied to the handshake constant, so raising that minor also raises the floor every message
    /// here enforces.
    /// </summary>
    public const int MinimumMinor = HandshakeProtocol.CharacterProtocolMinor;
    public static void Require(ProtocolVersion version)
    {
        // Rejects null, any other major version, and minors below 23.
        if (version is null || version.Major != HandshakeProtocol.CurrentVersion.Major ||
            version.Minor < MinimumMinor) throw new ArgumentException("Character messages require protocol 1.23 or later.");
    }
    /// <summary>
    /// True only for 1 to 64 characters of lowercase ASCII letters, digits or underscore; null or
    /// empty fails.
    /// </summary>
    internal static bool IsId(string? id) => id is { Length: > 0 and <= 64 }
        && id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
    /// <summary>Display text: 1 to max characters, not blank and without control characters.</summary>
    internal static bool IsText(string? text, int max) => !string.IsNullOrWhiteSpace(text) && text.Length <= max
        && !text.Any(char.IsControl);
    /// <summary>
    /// An authored stat name such as "damage" or "speedMilli": a letter, then up to 63 ASCII
    /// letters, digits or underscores, so camelCase passes where an id would not.
    /// </summary>
    internal static bool IsName(string? name) => name is { Length: > 0 and <= 64 } && char.IsAsciiLetter(name[0])
        && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
}

/// <summary>
/// Has no checks of its own; EquipmentStateMessage bounds how many of these it holds but not their
/// contents.
/// </summary>
public sealed record SetBonusMessage(string SetName, int Pieces, bool Active, string Stat, int Value, string? InactiveReason);
public sealed record GearSummaryMessage(int DamagePermille, int EffectPowerPermille, int Defence, int HealthBonus, int GuardGainPercent, int StaminaRegenPercent, int FocusRegenPercent, int ThreatPercent, int CooldownReductionPercent, int MoveSpeedPercent);
public sealed record EquipmentStateMessage
{
    [JsonConstructor]
    public EquipmentStateMessage(ProtocolVersion protocolVersion, IReadOnlyList<WornItemMessage> worn, IReadOnlyList<SetBonusMessage> sets, GearSummaryMessage gear)
    {
        CharacterProtocol.Require(protocolVersion);
        // Worn holds at most 12 entries, each with a valid slot id and a non-null item, and no
        // slot may repeat. For example, two entries both in "head" give 1 distinct slot against a
        // count of 2, so the state is rejected. Sets allows at most 9 entries.
        if (worn is null || worn.Count > 12 || worn.Select(w => w.Slot).Distinct().Count() != worn.Count || sets is null || sets.Count > 9 || gear is null || worn.Any(w => !CharacterProtocol.IsId(w.Slot) || w.Item is null)) throw new ArgumentException("Equipment state fields are invalid.");
        ProtocolVersion = protocolVersion;
        Worn = worn;
        Sets = sets;
        Gear = gear;
    }
    public ProtocolVersion ProtocolVersion { get; }
    public IReadOnlyList<WornItemMessage> Worn { get; }
    public IReadOnlyList<SetBonusMessage> Sets { get; }
    public GearSummaryMessage Gear { get; }
}
public sealed record EquipRequest
{
    [JsonConstructor]
    public EquipRequest(ProtocolVersion protocolVersion, Guid operationId, Guid instanceId, string slot)
    {
        CharacterProtocol.Require(protocolVersion);
        // Both ids must be non-empty Guids, and the slot must pass the same id rule used for worn
        // slots.
        if (operationId == Guid.Empty || instanceId == Guid.Empty || !CharacterProtocol.IsId(slot)) throw new ArgumentException("Equip request fields are invalid.");
        ProtocolVersion = protocolVersion;
        OperationId = operationId;
        InstanceId = instanceId;
        Slot = slot;
    }
    public ProtocolVersion ProtocolVersion { get; }
    public Guid OperationId { get; }
    public Guid InstanceId { get; }
    public string Slot { get; }
}
public sealed record UnequipRequest
{
    [JsonConstructor]
    public UnequipRequest(ProtocolVersion protocolVersion, Guid operationId, string slot)
    {
        CharacterProtocol.Require(protocolVersion);
        // Unlike EquipRequest, no instance id is carried; the slot alone names what to remove.
        if (operationId == Guid.Empty || !CharacterProtocol.IsId(slot)) throw new ArgumentException("Unequip request fields are invalid.");
        ProtocolVersion = protocolVersion;
        OperationId = operationId;
        Slot = slot;
    }
    public ProtocolVersion ProtocolVersion { get; }
    public Guid OperationId { get; }
    public string Slot { get; }
}
