namespace Quavenia.Protocol;

/// <summary>One displayed item effect.</summary>
/// <param name="Name">Authored stat or modifier name.</param>
/// <param name="Base">Base effect value.</param>
/// <param name="Effective">Effective effect value.</param>
public sealed record ItemStatMessage(string Name, int Base, int Effective)
{
    /// <summary>
    /// This must match the stat check in the ItemDetailMessage constructor.
    /// </summary>
    public bool IsValid => CharacterProtocol.IsName(Name) && Base >= 0 && Effective >= 0;
}

/// <summary>One relic modifier for display.</summary>
/// <param name="Id">Modifier definition id.</param>
/// <param name="Min">Ordered set minimum.</param>
/// <param name="Value">Rolled value.</param>
/// <param name="Max">Ordered set maximum.</param>
public sealed record RelicModifierMessage(string Id, int Min, int Value, int Max)
{
    /// <summary>
    /// Both bounds are inclusive. When Min equals Max, Value must equal both, so a fixed roll is
    /// allowed while reversed bounds are not.
    /// </summary>
    public bool IsValid => CharacterProtocol.IsId(Id) && Min <= Max && Value >= Min && Value <= Max;
}

/// <summary>Wire shape of one item detail record.</summary>
/// <param name="InstanceId">Item instance id.</param>
/// <param name="DefinitionId">Authored definition id.</param>
/// <param name="Name">Authored name.</param>
/// <param name="Kind">Item, material, or relic.</param>
/// <param name="Slot">Equip slot when equipment.</param>
/// <param name="Rarity">Rarity id.</param>
/// <param name="RarityName">Rarity display name.</param>
/// <param name="IsRelic">Relic flag.</param>
/// <param name="Discipline">Required discipline.</param>
/// <param name="Tier">Tier cap.</param>
/// <param name="RequirementLevel">Level requirement.</param>
/// <param name="WielderLevel">Viewing character's level.</param>
/// <param name="EffectPermille">Effect scaling (0-2000).</param>
/// <param name="Proficiency">Proficiency tier (0 insufficient).</param>
/// <param name="ProficiencyText">Template description line for that tier.</param>
/// <param name="Stats">Base and effective stats.</param>
/// <param name="Modifiers">Relic modifiers.</param>
/// <param name="Perfect">Perfect relic flag.</param>
/// <param name="NearTop">Near perfect flag.</param>
/// <param name="BindState">none, trade_window, or bound.</param>
/// <param name="TradeSecondsLeft">Seconds until bind for trade windows.</param>
/// <param name="Durability">Current durability.</param>
/// <param name="MaximumDurability">Maximum durability.</param>
/// <param name="SetName">Set name or null.</param>
/// <param name="SetPieces">Viewer's equipped pieces of the set.</param>
/// <param name="SetActive">Set threshold active.</param>
public sealed record ItemDetailMessage
{
    /// <summary>Creates a validated detail record.</summary>
    [System.Text.Json.Serialization.JsonConstructor]
    public ItemDetailMessage(
        Guid instanceId,
        string definitionId,
        string name,
        string kind,
        string slot,
        string rarity,
        string rarityName,
        bool isRelic,
        string discipline,
        int tier,
        int requirementLevel,
        int wielderLevel,
        int effectPermille,
        byte proficiency,
        string proficiencyText,
        IReadOnlyList<ItemStatMessage> stats,
        IReadOnlyList<RelicModifierMessage> modifiers,
        bool perfect,
        bool nearTop,
        string bindState,
        int tradeSecondsLeft,
        int durability,
        int maximumDurability,
        string setName,
        int setPieces,
        bool setActive)
    {
        // Every rule here is checked before any property is set, so a record that exists always
        // passed all of them. The stat and modifier checks repeat the IsValid rules of
        // ItemStatMessage and RelicModifierMessage, so both places must change together. Perfect
        // and NearTop may not both be true. Slot is only checked for null and length, so it may be
        // empty for non-equipment. Discipline may be null. BindState must match one of its three
        // strings exactly, case included. TradeSecondsLeft is capped at 86,400, which is 24 × 60 ×
        // 60, one day. EffectPermille is in thousandths: 1000 is 1.0×, 1500 is 1.5×, and 2000 is
        // the 2.0× ceiling. Durability may equal the maximum but never exceed it.
        if (instanceId == Guid.Empty || !CharacterProtocol.IsId(definitionId) || !CharacterProtocol.IsText(name, 96)
            || !CharacterProtocol.IsText(kind, 24) || slot is null || slot.Length > 24 || !CharacterProtocol.IsId(rarity)
            || !CharacterProtocol.IsText(rarityName, 32) || tier is < 0 or > 4 || requirementLevel is < 0 or > 100
            || wielderLevel is < 0 or > 1000 || effectPermille is < 0 or > 2000 || proficiency > 3
            || proficiencyText is null || proficiencyText.Length > 200 || stats is null || stats.Count > 16
            || modifiers is null || modifiers.Count > 6
            || (perfect && nearTop)
            || bindState is not ("none" or "trade_window" or "bound")
            || tradeSecondsLeft is < 0 or > 86_400 || durability < 0 || maximumDurability < durability
            || setPieces is < 0 or > 5
            || (discipline is not null && !CharacterProtocol.IsId(discipline))
            || stats.Any(s => !CharacterProtocol.IsName(s.Name) || s.Base < 0 || s.Effective < 0)
            || modifiers.Any(m => !CharacterProtocol.IsId(m.Id) || m.Min > m.Max || m.Value < m.Min || m.Value > m.Max))
        {
            // Every rule failure uses this one message and does not say which field failed.
            throw new ArgumentException("Item detail fields are invalid.");
        }
        InstanceId = instanceId;
        DefinitionId = definitionId;
        Name = name;
        Kind = kind;
        Slot = slot;
        Rarity = rarity;
        RarityName = rarityName;
        IsRelic = isRelic;
        Discipline = discipline;
        Tier = tier;
        RequirementLevel = requirementLevel;
        WielderLevel = wielderLevel;
        EffectPermille = effectPermille;
        Proficiency = proficiency;
        ProficiencyText = proficiencyText;
        Stats = stats;
        Modifiers = modifiers;
        Perfect = perfect;
        NearTop = nearTop;
        BindState = bindState;
        TradeSecondsLeft = tradeSecondsLeft;
        Durability = durability;
        MaximumDurability = maximumDurability;
        SetName = setName;
        SetPieces = setPieces;
        SetActive = setActive;
    }

    public Guid InstanceId { get; }

    public string DefinitionId { get; }

    public string Name { get; }

    public string Kind { get; }

    public string Slot { get; }

    public string Rarity { get; }

    public string RarityName { get; }

    public bool IsRelic { get; }

    public string Discipline { get; }

    public int Tier { get; }

    public int RequirementLevel { get; }

    public int WielderLevel { get; }

    public int EffectPermille { get; }

    public byte Proficiency { get; }

    public string ProficiencyText { get; }

    public IReadOnlyList<ItemStatMessage> Stats { get; }

    public IReadOnlyList<RelicModifierMessage> Modifiers { get; }

    public bool Perfect { get; }

    public bool NearTop { get; }

    public string BindState { get; }

    public int TradeSecondsLeft { get; }

    public int Durability { get; }

    public int MaximumDurability { get; }

    public string SetName { get; }

    public int SetPieces { get; }

    public bool SetActive { get; }
}

/// <summary><c>CLIENT_ITEM_DETAILS</c> requests inspector detail for items in view.</summary>
/// <param name="ProtocolVersion">Negotiated major protocol version.</param>
/// <param name="InstanceIds">Item instance ids, one to forty distinct.</param>
public sealed record ItemDetailsRequest
{
    /// <summary>Creates a validated request.</summary>
    [System.Text.Json.Serialization.JsonConstructor]
    public ItemDetailsRequest(ProtocolVersion protocolVersion, IReadOnlyList<Guid> instanceIds)
    {
        // The version is checked before the field rules.
        CharacterProtocol.Require(protocolVersion);
        // Distinct compares Guid values, so a repeated id shrinks the count and the request is
        // rejected. Between 1 and 40 ids are allowed, and Guid.Empty is never accepted.
        if (instanceIds is null || instanceIds.Count is < 1 or > 40
            || instanceIds.Any(i => i == Guid.Empty)
            || instanceIds.Distinct().Count() != instanceIds.Count)
        {
            throw new ArgumentException("Item detail request fields are invalid.");
        }
        ProtocolVersion = protocolVersion;
        InstanceIds = instanceIds;
    }

    public ProtocolVersion ProtocolVersion { get; }

    public IReadOnlyList<Guid> InstanceIds { get; }
}

/// <summary><c>SERVER_ITEM_DETAILS</c> returns detail records the viewer may see.</summary>
/// <param name="ProtocolVersion">Negotiated major protocol version.</param>
/// <param name="Items">Detail records.</param>
public sealed record ItemDetailsMessage
{
    /// <summary>Creates a validated message.</summary>
    [System.Text.Json.Serialization.JsonConstructor]
    public ItemDetailsMessage(ProtocolVersion protocolVersion, IReadOnlyList<ItemDetailMessage> items)
    {
        CharacterProtocol.Require(protocolVersion);
        // There is no lower bound, so an empty list is a valid reply. The cap of 40 matches the
        // request limit. Instance ids must be distinct so each record maps to one item.
        if (items is null || items.Count > 40
            || items.Select(i => i.InstanceId).Distinct().Count() != items.Count)
        {
            throw new ArgumentException("Item details fields are invalid.");
        }
        ProtocolVersion = protocolVersion;
        Items = items;
    }

    public ProtocolVersion ProtocolVersion { get; }

    public IReadOnlyList<ItemDetailMessage> Items { get; }
}
