namespace Quavenia.Domain;

/// <summary>
/// Each call recomputes from the catalogues and clock. It stores no state, so two callers at the
/// same instant get the same read.
/// </summary>
public static class WeeklyForecast
{
    /// <summary>Composes the recomputable read from the catalogues, content-addressed — nothing stored. Whether the condition is on comes from the week's draw for today; the next week's draw is offered only on the cycle's last day.</summary>
    public static RealmForecast For(ConditionCatalog catalog, RealmCatalog realms,
                                    string realmId, DateTimeOffset now)
    {
        long week = realms.WeekOf(now);
        RealmWeek current = WeeklyDraw.Draw(catalog, realms, realmId, week);
        int day = realms.DayOf(now);
        // The comparison is at least, so any day index past the cycle length also counts as the
        // last day.
        bool lastDay = day >= realms.Cycle.Days - 1;
        // On the last day this performs a second full draw for week + 1, so it can throw for the
        // same realm errors as the current week.
        RealmWeek? next = lastDay ? WeeklyDraw.Draw(catalog, realms, realmId, week + 1) : null;
        return new RealmForecast(current, next, day, current.ConditionActiveOn(day));
    }
}
