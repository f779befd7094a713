using System.Text.Json.Serialization;

namespace Quavenia.Protocol;

public sealed record EquipResultMessage
{
    public ProtocolVersion ProtocolVersion { get; }
    public Guid OperationId { get; }
    public bool Accepted { get; }
    public string? RejectionCode { get; }
    public bool IsReplay { get; }

    [JsonConstructor]
    public EquipResultMessage(ProtocolVersion protocolVersion, Guid operationId, bool accepted, string? rejectionCode, bool isReplay)
    {
        CharacterProtocol.Require(protocolVersion);
        if (operationId == Guid.Empty || accepted == (rejectionCode is not null) || rejectionCode is not null && !CharacterProtocol.IsId(rejectionCode))
            throw new ArgumentException("Equip result fields are invalid.");
        ProtocolVersion = protocolVersion;
        OperationId = operationId;
        Accepted = accepted;
        RejectionCode = rejectionCode;
        IsReplay = isReplay;
    }
}

public sealed record InspectRequest
{
    public ProtocolVersion ProtocolVersion { get; }
    public Guid TargetCharacterId { get; }

    [JsonConstructor]
    public InspectRequest(ProtocolVersion protocolVersion, Guid targetCharacterId)
    {
        CharacterProtocol.Require(protocolVersion);
        if (targetCharacterId == Guid.Empty) throw new ArgumentException("Inspect request fields are invalid.");
        ProtocolVersion = protocolVersion;
        TargetCharacterId = targetCharacterId;
    }
}

public sealed record InspectedItemMessage(string Slot, string Name, string Rarity, string RarityName, bool Perfect, bool NearTop);

public sealed record InspectMessage
{
    public ProtocolVersion ProtocolVersion { get; }
    public Guid CharacterId { get; }
    public string DisplayName { get; }
    public bool Found { get; }
    public IReadOnlyList<DisciplineLevelMessage> Disciplines { get; }
    public IReadOnlyList<string> Loadout { get; }
    public IReadOnlyList<InspectedItemMessage> Worn { get; }

    [JsonConstructor]
    public InspectMessage(ProtocolVersion protocolVersion, Guid characterId, string displayName, bool found, IReadOnlyList<DisciplineLevelMessage> disciplines, IReadOnlyList<string> loadout, IReadOnlyList<InspectedItemMessage> worn)
    {
        CharacterProtocol.Require(protocolVersion);
        if (characterId == Guid.Empty || !CharacterProtocol.IsText(displayName, 64) || disciplines is null || loadout is null || worn is null ||
            (found ? disciplines.Count != 3 || loadout.Count != 6 : disciplines.Count != 0 || loadout.Count != 0 || worn.Count != 0) ||
            worn.Count > 12 || loadout.Any(s => s is not null && !CharacterProtocol.IsId(s)) ||
            worn.Any(w => !CharacterProtocol.IsId(w.Slot) || !CharacterProtocol.IsText(w.Name, 96) || w.Perfect && w.NearTop))
            throw new ArgumentException("Inspect fields are invalid.");
        ProtocolVersion = protocolVersion; CharacterId = characterId; DisplayName = displayName; Found = found; Disciplines = disciplines; Loadout = loadout; Worn = worn;
    }
}
