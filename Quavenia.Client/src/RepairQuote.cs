namespace Quavenia.Client;

/// <summary>
/// What a repair dialog knows about one item: its durability, the ingots held, and
/// what blocks the repair (null when nothing does).
/// </summary>
public readonly record struct RepairQuote(
    System.Guid ItemId,
    string Item,
    int Durability,
    int Maximum,
    int IngotsHave,
    string? Blocker)
{
    /// <summary>
    /// Only a null Blocker makes this true; the durability and ingot counts are not checked.
    /// </summary>
    public bool Ready => Blocker == null;
}
