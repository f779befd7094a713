namespace Quavenia.Domain;

/// <summary>
/// Everything that is true about a Realm's week: its Condition, Modifiers, rare biome,
/// calm days, threat and elite level.
/// </summary>
public sealed record RealmWeek(
    string RealmId,
    long Week,
    int ContentVersion,
    string Condition,
    IReadOnlyList<string> Modifiers,
    string RareBiome,
    IReadOnlyList<int> CalmDays,
    int ThreatPips,
    string EliteLevel)
{
    /// True when the Realm Condition applies on this day of the Week, that is when the day
    /// is not one of the calm days.
    public bool ConditionActiveOn(int day) => !CalmDays.Contains(day);
}
