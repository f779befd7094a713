/*
 * Builds the realm board: Build walks hub gateways, then hub-role realms, pairing each with its
 * region's load and, for combat realms, a forecast. StateOf gives each card its state. The board
 * also carries the day and seconds until the next week.
 */
using Quavenia.Domain;
using Quavenia.World;

namespace Quavenia.Protocol;

/// <summary>
/// Maps the realm catalog, the gateways' live loads and the forecast onto the wire view. Pure: all inputs are passed in.
/// </summary>
public static class RealmBoardViews
{
    public static RealmWeekMessage Week(RealmWeek w) => new(w.Condition, w.Modifiers.ToArray(), w.RareBiome, w.CalmDays.ToArray(), w.ThreatPips, w.EliteLevel);

    /// <summary>Full ⇒ client server-full screen; down ⇒ transient routing-down screen.</summary>
    public static string StateOf(RegionLoad? load, int realmCapacity, bool here)
    {
        if (here) return "here";
        // The current realm is checked first, so it reads "here" even with no load; otherwise a
        // missing or non-live load reads "down".
        if (load is null || !load.Live) return "down";
        // Non-positive gateway capacity falls back to the catalog cap; capacity 50, catalog 40,
        // sessions 40 gives cap 40, so "full".
        var cap = load.Capacity > 0 ? Math.Min(load.Capacity, realmCapacity) : realmCapacity;
        return load.Sessions >= cap ? "full" : "open";
    }

    public static RealmBoardMessage Build(ProtocolVersion protocol, RealmCatalog realms, IReadOnlyDictionary<string, RegionLoad> loads,
                                          Func<string, RealmForecast> forecastOf, string? hereRealmId, DateTimeOffset now)
    {
        var cards = new List<RealmCardMessage>();
        foreach (var r in realms.HubGateways.Concat(realms.Realms.Where(r2 => r2.Role == "hub")))
        {
            var here = r.Id == hereRealmId;
            var load = loads.TryGetValue(r.Region, out var l) ? l : null;
            // Non-combat realms get no forecast, so condition-active defaults to true.
            var f = r.IsCombat ? forecastOf(r.Id) : null;
            cards.Add(new RealmCardMessage(
                r.Id, StateOf(load, realms.CapacityPerRealm, here), load?.Sessions ?? 0,
                load is { Capacity: > 0 } ? Math.Min(load.Capacity, realms.CapacityPerRealm) : realms.CapacityPerRealm,
                f is null ? null : Week(f.Current), f?.ConditionActiveToday ?? true, f?.Next is { } next ? Week(next) : null));
        }

        var weekId = realms.WeekOf(now);
        // Clamped so a past week start yields zero.
        return new RealmBoardMessage(protocol, realms.DayOf(now), Math.Max(0L, (long)(realms.WeekStart(weekId + 1L) - now).TotalSeconds), cards);
    }
}
