/*
 * Runs three independent demos in turn and prints each to the console. It generates and audits one
 * world region, has five bots play the shared mine through, and prints this week's forecast for
 * every combat realm.
 */
using Quavenia.Domain;
using Quavenia.Simulation.Group;
using Quavenia.World;
using Quavenia.World.Generation;

// A world region: generate the Drowned Reach's small world and audit it.
var scope = new WorldScope("drowned_reach", "dev_region_2", Seed: 7, GeneratorVersion: 2);
var audit = WorldAudit.Run(new WorldGenerator(scope).V2!);
Console.WriteLine($"World {scope.RealmId}/{scope.RegionId}, seed {scope.Seed}:");
// Only the five most common tile kinds are printed, largest count first.
foreach (var (kind, count) in audit.TileCounts().OrderByDescending(p => p.Value).Take(5))
    Console.WriteLine($"  {kind,-12} {count,9:N0} tiles");
// Each layer gives two fractions, printed as percents: how much of it is open, and how much of
// that is reachable.
foreach (var (layer, (open, reachable)) in audit.LayerOpenness())
    Console.WriteLine($"  {layer,-14} {open,6:P1} open, {reachable,6:P1} of it reachable without mining");
Console.WriteLine($"  lava is reached with pickaxe power {audit.LavaReachPower()}");

// The shared mine: five bots play the Broken Mine through.
var run = MineBotPlaythrough.Run(GroupCombatSettings.LoadDefault(), Guid.NewGuid());
Console.WriteLine($"Broken Mine: {run.Encounter.Outcome} after {run.Ticks} ticks, {run.Hits} hits, {run.Dodges} dodges");

// This week's realm forecast.
var realms = RealmCatalog.LoadDefault();
var conditions = ConditionCatalog.LoadDefault(realms);
foreach (var realm in realms.Combat)
{
    // Uses the current UTC time, so the printed week changes with the date.
    var forecast = WeeklyForecast.For(conditions, realms, realm.Id, DateTimeOffset.UtcNow);
    var week = forecast.Current;
    Console.WriteLine($"{realm.Name}, week {week.Week}: {week.Condition} ({(forecast.ConditionActiveToday ? "on" : "calm")} today), " +
        $"modifiers [{string.Join(", ", week.Modifiers)}], threat {week.ThreatPips}, elites {week.EliteLevel}");
}
