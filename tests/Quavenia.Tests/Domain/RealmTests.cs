/*
 * Exercises realm timing rules against the default realm and condition catalogs: the replayable
 * weekly condition draw, forecasts and calendar arithmetic, doomsday reset states, and Colossus
 * and rift schedules with their entry checks. Epoch is the catalog's cycle epoch, and times are
 * built as offsets from it, so the expected values do not depend on its actual value.
 */
using Quavenia.Domain;
using static Quavenia.Tests.Domain.CatalogTests;

namespace Quavenia.Tests.Domain;

public class RealmTests
{
    static readonly ConditionCatalog Conditions = ConditionCatalog.LoadDefault(Realms);
    static readonly DateTimeOffset Epoch = Realms.CycleEpoch;

    [Fact]
    public void D13_WeeklyDrawReplaysAndKeepsEveryWeekWithinTheRules()
    {
        // Sixty weeks across every combat realm, each drawn twice, show that a draw depends only
        // on realm and week. Every draw must also keep to its realm's pool, have 1–2 calm days
        // before doomsday day, 1–5 threat pips, no excluded modifier and neither forbidden
        // pairing.
        for (long week = 0; week < 60; week++)
        foreach (var realm in Realms.Combat)
        {
            var draw = WeeklyDraw.Draw(Conditions, Realms, realm.Id, week);
            var again = WeeklyDraw.Draw(Conditions, Realms, realm.Id, week);
            Assert.Equal((draw.Condition, draw.RareBiome, draw.ThreatPips), (again.Condition, again.RareBiome, again.ThreatPips));
            Assert.Equal(draw.Modifiers, again.Modifiers);
            Assert.Equal(draw.CalmDays, again.CalmDays);
            Assert.Contains(draw.Condition, Conditions.RealmPools[realm.Id].Conditions);
            Assert.InRange(draw.CalmDays.Count, 1, 2);
            Assert.All(draw.CalmDays, d => Assert.InRange(d, 0, Realms.Cycle.DoomsdayDay - 1));
            Assert.InRange(draw.ThreatPips, 1, 5);
            Assert.DoesNotContain(draw.Modifiers, m => Conditions.RealmPools[realm.Id].ExcludedModifiers.Contains(m));
            Assert.False(draw.Modifiers.Contains("hardened_foes") && draw.Modifiers.Contains("rich_veins"));
            Assert.False(draw.Condition == "bright_veins" && draw.Modifiers.Contains("rich_veins"));
            // A rare biome is absent or crystal_grotto, and sunken_temple is allowed only in
            // drowned_reach.
            Assert.True(draw.RareBiome is null or "crystal_grotto" || draw is { RareBiome: "sunken_temple", RealmId: "drowned_reach" });
        }
        // The hub and an unknown realm id throw ArgumentException.
        Assert.Throws<ArgumentException>(() => WeeklyDraw.Draw(Conditions, Realms, "hub", 0));
        Assert.Throws<ArgumentException>(() => WeeklyDraw.Draw(Conditions, Realms, "atlantis", 0));
    }

    [Fact]
    public void D13_ForecastOffersNextWeekOnTheLastDayAndTheCalendarCounts()
    {
        // Nine days after the epoch is week 1, day 2 counting from zero, with no preview; the
        // condition is active unless day 2 is calm.
        var early = WeeklyForecast.For(Conditions, Realms, "drowned_reach", Epoch.AddDays(9));
        Assert.Equal((1L, 2, (RealmWeek?)null), (early.Current.Week, early.DayOfWeek, early.Next));
        Assert.Equal(!early.Current.CalmDays.Contains(2), early.ConditionActiveToday);
        // Day 6.5 is the last day of week 0, so week 1 is previewed.
        var last = WeeklyForecast.For(Conditions, Realms, "drowned_reach", Epoch.AddDays(6.5));
        Assert.Equal(1L, last.Next!.Week);
        // Two days before the epoch is week -1, day 5, so weeks count down below zero rather than
        // truncating.
        Assert.Equal((-1L, 5), (Realms.WeekOf(Epoch.AddDays(-2)), Realms.DayOf(Epoch.AddDays(-2))));
        Assert.Equal(Epoch.AddDays(14), Realms.WeekStart(2));
        Assert.Equal(["homestead", "drowned_reach", "ember_wastes", "storm_peaks"], Realms.HubGateways.Select(r => r.Id));
        // Index 1 has weight 0 and so is never picked, and Next(0) throws.
        var stream = new DrawStream("seed");
        Assert.All(Enumerable.Range(0, 50), _ => Assert.NotEqual(1, stream.Weighted([2, 0, 3])));
        Assert.Throws<ArgumentOutOfRangeException>(() => stream.Next(0));
    }

    /// <summary>
    /// Shift hours step with defeats: 0 gives none, 3 and 5 both give 12, and 9 gives 24.
    /// </summary>
    [Theory]
    [InlineData(0, 0)]
    [InlineData(3, 12)]
    [InlineData(5, 12)]
    [InlineData(9, 24)]
    public void D14_StrainShiftsTheReset(int defeats, int hours) => Assert.Equal(hours, ResetRules.ShiftHoursFor(defeats));

    /// <summary>
    /// Minutes left before the reset pick the state; 1440, a full day, already counts as Warning,
    /// and a reset already passed stays Unravelling.
    /// </summary>
    [Theory]
    [InlineData(1500, DoomsdayState.Scheduled)]
    [InlineData(1440, DoomsdayState.Warning)]
    [InlineData(120, DoomsdayState.Evacuation)]
    [InlineData(30, DoomsdayState.CataclysmAwake)]
    [InlineData(10, DoomsdayState.Unravelling)]
    [InlineData(-5, DoomsdayState.Unravelling)]
    public void D14_StateFollowsTheTimeToReset(int minutes, DoomsdayState state) =>
        Assert.Equal(state, ResetRules.StateAt(Epoch, Epoch.AddMinutes(minutes)));

    [Fact]
    public void D14_ResetScheduleTransitionsAndDoomsdayBanners()
    {
        var reset = Epoch.AddDays(7);
        // From Scheduled one hour out, Due jumps straight to Evacuation, and from Warning 20
        // minutes out to CataclysmAwake. It returns null once the state is already current and for
        // Wiped.
        Assert.Equal(DoomsdayState.Evacuation, ResetRules.Due(DoomsdayState.Scheduled, reset.AddHours(-1), reset));
        Assert.Equal(DoomsdayState.CataclysmAwake, ResetRules.Due(DoomsdayState.Warning, reset.AddMinutes(-20), reset));
        Assert.Null(ResetRules.Due(DoomsdayState.Evacuation, reset.AddHours(-1), reset));
        Assert.Null(ResetRules.Due(DoomsdayState.Wiped, reset, reset));
        Assert.True(ResetRules.IsAllowed(DoomsdayState.Scheduled, DoomsdayState.Warning) && !ResetRules.IsAllowed(DoomsdayState.Reborn, DoomsdayState.Scheduled));
        // A day-7 reset with 6 comes to day 6, while one at day 3.25 drops to day 3.
        Assert.Equal(Epoch.AddDays(6), ResetRules.EffectiveReset(Epoch, reset, 6));
        Assert.Equal(Epoch.AddDays(3), ResetRules.EffectiveReset(Epoch, Epoch.AddDays(3.25), 6));
        // Slot 0 from day 2 lands on day 7, slot 1 on day 2, cycle 2 on day 4, and slot 3 is out
        // of range.
        Assert.Equal(Epoch.AddDays(7), ResetRules.NextSlot(0, Epoch.AddDays(2)));
        Assert.Equal(Epoch.AddDays(2), ResetRules.NextSlot(1, Epoch));
        Assert.Equal(Epoch.AddDays(4), ResetRules.NextSlotForCycle(2, Epoch));
        Assert.Throws<ArgumentOutOfRangeException>(() => ResetRules.NextSlot(3, Epoch));
        // Cycle 1 keeps the base seed as given, and later cycles differ from each other.
        Assert.Equal(42UL, ResetRules.SeedFor(42, 1));
        Assert.NotEqual(ResetRules.SeedFor(42, 2), ResetRules.SeedFor(42, 3));
        Assert.Equal(ResetRules.HubSpawn.RegionId, Realms.Hub.Region);

        // Every state has a beat, and Scheduled has an empty banner.
        Assert.All(Enum.GetValues<DoomsdayState>(), s => Assert.Equal(s, DoomsdayPresentation.Beat(s).State));
        Assert.Equal("Drowned Reach will fall in 2 hours", DoomsdayPresentation.Banner(DoomsdayState.Warning, "Drowned Reach", 7200));
        Assert.Equal("Drowned Reach is gone", DoomsdayPresentation.Banner(DoomsdayState.Wiped, "Drowned Reach", 7200));
        Assert.Equal("", DoomsdayPresentation.Banner(DoomsdayState.Scheduled, "Drowned Reach", 7200));
        // The countdown rounds down to whole units: 3599 seconds is 59 minutes and 10799 is 2
        // hours.
        Assert.Equal(["now", "in 59 seconds", "in 1 minute", "in 59 minutes", "in 1 hour", "in 2 hours"],
            new long[] { 0, 59, 60, 3599, 7199, 10799 }.Select(DoomsdayPresentation.Countdown));
    }

    [Fact]
    public void D15_ColossusAndRiftSchedulesAndEntry()
    {
        // A player already inside is admitted even with 10 present; 10 fills the arena for
        // newcomers, while 9 still admits during Recovering.
        Assert.Null(ColossusRules.EntryRefusal(ColossusState.Active, 10, alreadyIn: true));
        Assert.Equal("event_not_open", ColossusRules.EntryRefusal(ColossusState.Active, 0, false));
        Assert.Equal("arena_full", ColossusRules.EntryRefusal(ColossusState.Preparing, 10, false));
        Assert.Null(ColossusRules.EntryRefusal(ColossusState.Recovering, 9, false));
        Assert.True(ColossusRules.IsAllowed(ColossusState.Preparing, ColossusState.Active) && !ColossusRules.IsAllowed(ColossusState.Completed, ColossusState.Active));
        Assert.True(ColossusRules.IsLive(ColossusState.Recovering) && !ColossusRules.IsLive(ColossusState.Failed));
        // The third start repeats for the same inputs and falls 28 to 30 days after the epoch.
        var third = ColossusRules.StartOf("eu1", 3, Epoch);
        Assert.Equal(third, ColossusRules.StartOf("eu1", 3, Epoch));
        Assert.InRange(third, Epoch.AddDays(28), Epoch.AddDays(30));
        Assert.NotEqual(ColossusRules.SeedOf("eu1", 1), ColossusRules.SeedOf("eu1", 2));

        // Intervals for the first forty rifts all stay between 45 and 120 minutes.
        Assert.All(Enumerable.Range(1, 40), n => Assert.InRange(RiftRules.Interval("eu1", n).TotalMinutes, 45, 120));
        Assert.Equal(RiftRules.SeedOf("eu1", 4), RiftRules.SeedOf("eu1", 4));
        Assert.Equal("rift_3", RiftRules.RegionOf(3));
        var closes = Epoch.AddMinutes(20);
        Assert.Equal("rift_not_open", RiftRules.EntryRefusal(RiftState.Scheduled, 0, Epoch, closes));
        Assert.Equal("rift_full", RiftRules.EntryRefusal(RiftState.Open, RiftRules.Capacity, Epoch, closes));
        // One minute before closing an open rift refuses entry as rift_closing.
        Assert.Equal("rift_closing", RiftRules.EntryRefusal(RiftState.Open, 0, closes.AddMinutes(-1), closes));
        Assert.Null(RiftRules.EntryRefusal(RiftState.Open, 0, Epoch, closes));
    }
}
