/*
 * Tests realm hazards. A RealmHazards is built for one twist, the test calls Advance, then reads
 * Effects for fixed probe players. A flood must warn with zero damage while telegraphing, then
 * allow a grace period before dealing damage. The other twists must warn at least the budget's
 * minimum telegraph before their first damage. Deserialising settings refuses a telegraph shorter
 * than that budget.
 */
using Quavenia.Simulation.Realms;

namespace Quavenia.Tests.Simulation;

public class HazardTests
{
    private static readonly HazardSettings Settings = HazardSettings.LoadDefault();

    [Fact]
    public void S10_RealmHazards_FloodWarnsThenDrownsAfterTheGrace()
    {
        var realm = new RealmHazards(Settings, RealmHazards.TwistFlood, "week-1");
        // A single probe held in place, checked on every tick.
        PlayerProbe diver = new("p", 0, 13000);
        var warned = false;
        int submergedTicks = 0, longest = 0;
        while (realm.Tick < 6000)
        {
            realm.Advance();
            var effect = realm.Effects([diver]).SingleOrDefault();
            // While the plane telegraphs, an effect must be a warning with no damage.
            if (realm.FlashFlood.Plane.Phase == HazardPhase.Telegraph)
            {
                Assert.True(effect is { Warning: true, DamagePerSecond: 0 });
                warned = true;
            }
            else if (effect is { Warning: false })
            {
                Assert.True(warned);
                longest = Math.Max(longest, ++submergedTicks);
                // The count of submerged ticks in a row decides damage. With a grace of G, ticks 1
                // to G deal 0 and tick G+1 deals the full rate. Any tick with no effect resets the
                // count.
                Assert.Equal(submergedTicks > Settings.Flood.GraceTicks ? Settings.Flood.DamagePerSecond : 0, effect.DamagePerSecond);
            }
            else submergedTicks = 0;
        }

        // This proves the loop really reached the damaging part, and did not only pass the
        // zero-damage checks.
        Assert.True(longest > Settings.Flood.GraceTicks);
    }

    [Theory]
    [InlineData(RealmHazards.TwistMolten)]
    [InlineData(RealmHazards.TwistTornadoes)]
    public void RealmHazards_WarnBeforeTheyHurt(string twist)
    {
        // The x bounds keep the hazards close to where the probes are placed.
        var realm = new RealmHazards(Settings, twist, "week-1", minXTile: -60, maxXTile: 60);
        // For molten, one probe stands in the middle of each pool, 1000 milli from its floor. For
        // tornadoes, 41 probes are spread 3000 apart across the range.
        PlayerProbe[] players = twist == RealmHazards.TwistMolten
            ? realm.MoltenSurface.Pools.Select((p, i) => new PlayerProbe($"p{i}", (p.MinXMilli + p.MaxXMilli) / 2, p.FloorYMilli + 1000)).ToArray()
            : Enumerable.Range(-20, 41).Select(i => new PlayerProbe($"p{i}", i * 3000L, 0)).ToArray();
        long? firstWarning = null, firstDamage = null;
        // The loop stops at the first damage seen, or at 6000 ticks.
        while (realm.Tick < 6000 && firstDamage is null)
        {
            realm.Advance();
            foreach (var effect in realm.Effects(players))
            {
                if (effect.Warning) firstWarning ??= realm.Tick;
                else if (effect.DamagePerSecond > 0) firstDamage ??= realm.Tick;
            }
        }

        Assert.NotNull(firstDamage);
        // If no warning was ever seen, the lifted comparison is false, so a missing telegraph
        // fails here too.
        Assert.True(firstWarning <= firstDamage - Settings.Budget.MinimumTelegraphTicks);
    }

    [Fact]
    public void HazardSettings_RefuseATelegraphShorterThanTheBudget()
    {
        // This relies on the default settings serialising the exact text "telegraphTicks":300 to
        // rewrite it to 10.
        var json = Settings.Serialize().Replace("\"telegraphTicks\":300", "\"telegraphTicks\":10");
        Assert.Throws<System.Text.Json.JsonException>(() => HazardSettings.Deserialize(json));
    }
}
