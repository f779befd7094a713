/*
 * Builds a realm board from the default catalogs and invented region loads, then checks its
 * gateway order, states, forecasts and reset countdown after a wire trip. It also checks that
 * lifecycle, hazard, notice and board messages refuse unknown states, bad day lists and versions
 * below their gate.
 */
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Tests.Protocol;

public class RealmTests
{
    [Fact]
    public void P11_TheRealmBoardCarriesEveryGateWithLoadsAndForecasts()
    {
        var realms = RealmCatalog.LoadDefault();
        var conditions = ConditionCatalog.LoadDefault(realms);
        // Goes to the start of a cycle week, forward to its last day (Cycle.Days - 1), then one
        // hour in. That leaves 23 hours to the reset and makes DayOfWeek equal Cycle.Days - 1.
        var now = realms.WeekStart(realms.WeekOf(new DateTimeOffset(2026, 3, 4, 0, 0, 0, TimeSpan.Zero))).AddDays(realms.Cycle.Days - 1).AddHours(1);
        var combat = realms.Realms.First(r => r.IsCombat);
        // The combat region is loaded at CapacityPerRealm so its card must read "full". Regions
        // missing from the dictionary get no load entry.
        var loads = new Dictionary<string, RegionLoad> { [combat.Region] = new(true, realms.CapacityPerRealm, 500), [realms.Home.Region] = new(true, 1, 0) };

        // The current realm passed in is the hub, so its card reads "here" and carries no
        // forecasts.
        var board = Wire.Trip(RealmBoardViews.Build(Wire.V, realms, loads, id => WeeklyForecast.For(conditions, realms, id, now), realms.Hub.Id, now));

        // Cards follow HubGateways order, with the hub itself appended last.
        Assert.Equal(realms.HubGateways.Select(r => r.Id).Append(realms.Hub.Id), board.Realms.Select(c => c.RealmId));
        var hub = board.Realms.Single(c => c.RealmId == realms.Hub.Id);
        Assert.Equal(("here", null, null), (hub.State, hub.Current, hub.Next));
        Assert.Equal(("open", "full"), (board.Realms[0].State, board.Realms.Single(c => c.RealmId == combat.Id).State));
        var week = board.Realms.Single(c => c.RealmId == combat.Id);
        // The Next forecast must equal the draw for the following week number.
        Assert.Equal(WeeklyDraw.Draw(conditions, realms, combat.Id, realms.WeekOf(now) + 1).Condition, week.Next!.Condition);
        Assert.Equal(((long)TimeSpan.FromHours(23).TotalSeconds, realms.Cycle.Days - 1), (board.SecondsToReset, board.DayOfWeek));
    }

    [Fact]
    public void P11_LifecycleAndHazardMessagesRefuseUnknownStatesAndOldVersions()
    {
        Assert.Equal(DoomsdayState.Evacuation, Wire.Trip(new DoomsdayStateMessage(Wire.V, "drowned_reach", "Evacuation", 2, -60, 500, 6)).Parsed);
        Assert.Throws<ArgumentException>(() => new DoomsdayStateMessage(Wire.V, "drowned_reach", "Flooding", 2, 0, 0, 0));
        // The same message that passes at Wire.V is refused at version 1.25.
        Assert.Throws<ArgumentException>(() => new DoomsdayStateMessage(new ProtocolVersion(1, 25), "drowned_reach", "Warning", 2, 0, 0, 0));
        Assert.Throws<ArgumentException>(() => new RealmNoticeMessage(Wire.V, "realm_rose", "drowned_reach"));
        Assert.Equal(2, Wire.Trip(new HazardStateMessage(Wire.V, "tornadoes", 2, 30, 0, [0, 10], [new(1, 5000, true), new(2, -5000, false)])).Twisters.Count);
        Assert.Throws<ArgumentException>(() => new HazardStateMessage(Wire.V, "tornadoes", 2, 30, 0, [0], []));
        Assert.Throws<ArgumentException>(() => new HazardStateMessage(Wire.V, "blizzard", 0, 0, 0, [], []));
        var week = new RealmWeekMessage("high_tide", [], null, [7], 3, "normal");
        // A calm day of 31 is refused, as is the unknown state "busy" in the next line.
        Assert.Throws<ArgumentException>(() => new RealmBoardMessage(Wire.V, 0, 0, [new("drowned_reach", "open", 0, 40, week with { CalmDays = [31] }, true, null)]));
        Assert.Throws<ArgumentException>(() => new RealmBoardMessage(Wire.V, 0, 0, [new("drowned_reach", "busy", 0, 40, week, true, null)]));
    }
}
