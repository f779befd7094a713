/*
 * Tests WorldDropSimulator. Each Step takes a tick, solid and platform callbacks, and collectors.
 * It moves drops until they rest on solid ground, and returns pickups once a drop's pickup tick
 * arrives. Ground makes every tile with y at or above 0 solid. Collectors filter items, so the
 * nearest collector that accepts a drop gets it. Wake makes a resting drop fall again when the
 * tile under it changes.
 */
using Quavenia.World;

namespace Quavenia.Tests.World;

public class DropTests
{
    static bool Ground(long x, long y) => y >= 0;
    static bool NoPlatform(long x, long y) => false;

    [Fact]
    public void W11_DropsFallToRestAndGoToTheNearestCollectorThatTakesThem()
    {
        var simulator = new WorldDropSimulator();
        var id = Guid.NewGuid();
        // The drop is three dirt, 40 px above the ground, and cannot be picked up before tick 100.
        simulator.Add(id, "dirt", 3, WorldDropSimulator.TileCenterX(2), -40f, pickupAfterTick: 100);
        var drop = simulator.Drops.Single();
        var taker = new DropCollector(Guid.NewGuid(), drop.X + 60, -10f, _ => true);
        // The picky collector is nearer but refuses dirt, so the farther taker should win.
        var picky = new DropCollector(Guid.NewGuid(), drop.X + 20, -10f, item => item != "dirt");
        for (var tick = 0; tick < 100; tick++)
            Assert.Empty(simulator.Step(60, tick, Ground, NoPlatform, [picky, taker]));
        Assert.True(drop.Resting);
        // The drop rests with its bottom on the ground top at y 0, which puts its center half a
        // size above.
        Assert.Equal(-WorldDropSimulator.HalfSizePixels, drop.Y);
        Assert.Equal(new WorldDropView(id, "dirt", 3, drop.X, drop.Y), Assert.Single(new WorldDropSnapshot([.. simulator.Drops.Select(d => d.View)]).Drops));

        // The simulator is stepped from tick 100 until the first tick that returns a pickup.
        var pickups = Enumerable.Range(100, 60).Select(tick => simulator.Step(60, tick, Ground, NoPlatform, [picky, taker])).First(list => list.Count > 0);
        Assert.Equal((drop, taker.CharacterId), Assert.Single(pickups));
        Assert.True(simulator.Remove(id));
    }

    [Fact]
    public void W11_ARestingDropFallsWhenTheGroundUnderItGoes()
    {
        var simulator = new WorldDropSimulator();
        var drop = simulator.Add(Guid.NewGuid(), "stone", 1, WorldDropSimulator.TileCenterX(2), -5f);
        simulator.Step(60, 0, Ground, NoPlatform, []);
        Assert.True(drop.Resting);
        // This ground is the same, but with tile (2, 0) dug out.
        bool dug(long x, long y) => y >= 0 && !(x == 2 && y == 0);
        simulator.Wake(2, 0);
        for (var tick = 1; tick < 60; tick++) simulator.Step(60, tick, dug, NoPlatform, []);
        // The drop falls one tile, 16 px, and rests on the tile below.
        Assert.Equal((true, 16 - WorldDropSimulator.HalfSizePixels), (drop.Resting, drop.Y));
    }
}
