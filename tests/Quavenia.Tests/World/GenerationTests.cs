/*
 * Tests WorldGenerator over the shared small scope. An audit of the version 2 data checks block
 * data, cavern reachability and lava reach. Sampled tiles are checked for each generator version.
 * Loot sites are checked for their footing, and their rolls must repeat for the same seed. Liquid
 * chunks must hold water in open ocean cells, with saved blocks keeping it out.
 */
using Quavenia.World;
using Quavenia.World.Generation;

namespace Quavenia.Tests.World;

public class GenerationTests
{
    static readonly WorldScope Small = TerrainTests.Small;

    [Fact]
    public void W1_SmallWorldAuditReachesEveryLayerWithAPickaxe()
    {
        // V2 is read with a null-forgiving operator, so the default scope must use version 2 data.
        var audit = WorldAudit.Run(new WorldGenerator(Small).V2!);
        // Each generated kind has block data of its own rather than the unmineable Air fallback.
        Assert.All(audit.TileCounts().Keys, kind => Assert.Equal(kind, TerrainBlocks.Get(kind).Kind));
        var openness = audit.LayerOpenness();
        // More than half of each cavern layer must be reachable.
        Assert.All([WorldLayer.UpperCaverns, WorldLayer.DeepCaverns], layer => Assert.True(openness[layer].Reachable > 0.5));
        Assert.InRange(audit.LavaReachPower(), 1, 7);
    }

    [Theory]
    [InlineData(1, 0, 0, TerrainTileKind.Grass, false)]
    [InlineData(1, 3, 200, TerrainTileKind.Bedrock, false)]
    [InlineData(2, 7, 0, TerrainTileKind.Stone, true)]
    [InlineData(4, 0, 0, TerrainTileKind.Slate, true)]
    [InlineData(4, 200, 0, TerrainTileKind.Bedrock, true)]
    public void W1_EachGeneratorVersionBuildsItsOwnWorld(int version, long x, long y, TerrainTileKind foreground, bool isProtected)
    {
        // Each row samples one tile, and the foreground kind and protection flag depend on the
        // generator version.
        var tile = new WorldGenerator(Small with { GeneratorVersion = version }).Generate(new WorldTileCoordinate(x, y));
        Assert.Equal((foreground, isProtected), (tile.Foreground, tile.IsProtected));
        // Version 5 is refused when the generator is built.
        Assert.Throws<ArgumentOutOfRangeException>(() => new WorldGenerator(Small with { GeneratorVersion = 5 }));
    }

    [Fact]
    public void W2_LootSitesStandOnOpenFloorsAndRollFixedContents()
    {
        var generator = new WorldGenerator(Small);
        var sites = LootSites.For(generator.V2!);
        // Exactly one wreck site in the coast tier must exist.
        Assert.Single(sites, site => site.Kind == LootSiteKind.Wreck && site.Tier == LootTier.Coast);
        Assert.All(sites.Where(site => site.Kind == LootSiteKind.Cave), site =>
        {
            // Every cave site is open air standing on a non-air tile.
            Assert.Equal(TerrainTileKind.Air, generator.Generate(new(site.X, site.Y)).Foreground);
            Assert.NotEqual(TerrainTileKind.Air, generator.Generate(new(site.X, site.Y + 1)).Foreground);
        });
        var ruin = sites.First(site => site.Kind == LootSiteKind.Ruin);
        Assert.Equal(TerrainTileKind.StoneBrick, generator.Generate(new(ruin.X, ruin.Y + 1)).Foreground);
        Assert.Contains(HutContent.NaturalChests(Small, ruin.X, 1), chest => (chest.X, chest.Y, chest.Kind) == (ruin.X, ruin.Y, HutContent.LootChestKind));
        // Looking up the ruin's own position returns the same site.
        Assert.Equal(ruin, HutContent.LootSiteAt(Small, ruin.X, ruin.Y));

        var roll = LootSites.Roll(Small.Seed, ruin);
        // Rolling the same seed and site twice gives equal contents.
        Assert.Equal(roll, LootSites.Roll(Small.Seed, ruin));
        Assert.InRange(roll.Count, 2, 3);
        Assert.All(roll, entry => Assert.Contains(entry.Item, new[] { "timber", "copper_ore", "leather", "torch" }));
    }

    [Fact]
    public void W9_WaterFillsOpenOceanTilesAndSavedBlocksKeepItOut()
    {
        var generator = new WorldGenerator(Small);
        var key = new ChunkKey(Small, -33, 0);
        // The cell index is row 10 times 64, plus the column. Chunk -33 starts at -2112, and
        // FloorMod(-2090, 64) is 22.
        var index = 10 * 64 + (int)WorldGeometry.FloorMod(-2090, 64);
        var water = generator.GenerateLiquidChunk(key.ChunkX, key.ChunkY);
        Assert.Equal((LiquidKind.Water, LiquidCell.Full), (LiquidCell.Kind(water[index]), LiquidCell.Amount(water[index])));
        // The cell one row above, 640 earlier, holds no liquid.
        Assert.Equal(0, water[index - 10 * 64]);
        Assert.All(water, cell => Assert.True(LiquidCell.IsValid(cell)));

        var saved = TerrainChunk.Generate(key, generator).CopyForeground();
        // Saving dirt in that one cell must empty it and leave every other cell as generated.
        saved[index] = (byte)TerrainTileKind.Dirt;
        var edited = generator.GenerateLiquidChunk(key.ChunkX, key.ChunkY, saved);
        Assert.Equal(0, edited[index]);
        edited[index] = water[index];
        Assert.Equal(water, edited);

        // Encoding lava with amount 12 reads back as amount 8.
        Assert.Equal((LiquidKind.Lava, 8), (LiquidCell.Kind(LiquidCell.Encode(LiquidKind.Lava, 12)), LiquidCell.Amount(LiquidCell.Encode(LiquidKind.Lava, 12))));
        Assert.False(LiquidCell.IsValid(0x10));
        // Generator version 1 produces no liquid at all.
        Assert.All(new WorldGenerator(Small with { GeneratorVersion = 1 }).GenerateLiquidChunk(0, 0), cell => Assert.Equal(0, cell));
    }
}
