namespace Quavenia.Domain;

/// <summary>Audit row for one drop roll, including bad-luck and luck effects.</summary>
public sealed record DropRoll(
    string TableId,
    int ContentVersion,
    string EntryId,
    string Kind,
    string Definition,
    string Rarity,
    int Quantity,
    int BasePpm,
    int MultiplierPermille,
    int EffectivePpm,
    int Value,
    bool Hit,
    bool Capped,
    bool Protected);
