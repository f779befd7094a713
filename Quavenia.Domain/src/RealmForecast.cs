namespace Quavenia.Domain;

/// <summary>
/// The Forecast: the current and next Week of a Realm, today's day of the Week and whether
/// the Condition applies today.
/// </summary>
public sealed record RealmForecast(RealmWeek Current, RealmWeek Next, int DayOfWeek, bool ConditionActiveToday);
