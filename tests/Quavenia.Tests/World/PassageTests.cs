/*
 * Checks the region passage catalog. The default catalog is tested for its hub passages, reach
 * checks, partner lookup and arrival point. Parse is tested for the errors it raises on a bad
 * version, a bad arrival offset or an unpaired passage.
 */
using Quavenia.World;

namespace Quavenia.Tests.World;

public class PassageTests
{
    [Fact]
    public void W10_PassagesPairRegionsAndPlaceTheTravellerBesideThePartner()
    {
        var catalog = RegionPassageCatalog.Default;
        var hub = new WorldScope("hub", "first_landing", 7, 4);
        var realms = Quavenia.Domain.RealmCatalog.LoadDefault();
        // The hub holds one passage to each realm it gates, and each leads into that realm's region.
        Assert.Equal(realms.HubGateways.Select(realm => realm.Region), catalog.In(realms.Hub.Region).Select(passage => passage.Destination));
        var gate = catalog.In("first_landing").Single(passage => passage.Destination == "dev_region_2");
        // The reach checks below all start from the world point that StandPoint derives from the
        // gate's tile column within the hub scope.
        var (x, y) = RegionPassageCatalog.StandPoint(hub, gate.TileX);

        Assert.True(catalog.InReach(hub, gate, x, y));
        // Reach fails both for a point pushed beyond UseRangeTiles along x and for the same point
        // in another region.
        Assert.False(catalog.InReach(hub, gate, x + (catalog.UseRangeTiles + 1) * 16_000_000L, y));
        Assert.False(catalog.InReach(hub with { RegionId = "dev_region_2" }, gate, x, y));

        var home = new WorldScope("drowned_reach", "dev_region_2", 7, 2);
        // The gate's Arrival names its partner's id, and the partner lies in the destination
        // region and names the gate back.
        var partner = catalog.Find(gate.Arrival)!;
        Assert.Equal((gate.Destination, gate.Id), (partner.Region, partner.Arrival));
        // Arrival lands ArrivalOffsetTiles beyond the partner's tile, in the scope the resolver
        // returns for the destination.
        Assert.Equal(RegionPassageCatalog.StandPoint(home, partner.TileX + catalog.ArrivalOffsetTiles),
            catalog.ArrivalPoint(hub, gate, _ => home));
    }

    [Theory]
    [InlineData(2, 4, "b_in", "passages_version_unsupported")]
    [InlineData(1, 2, "b_in", "passages_arrival_offset_invalid")]
    [InlineData(1, 4, "b_out", "passage_unpaired:a_out")]
    public void W10_CatalogRejectsBadVersionsOffsetsAndUnpairedPassages(int version, int offset, string arrival, string error)
    {
        // Each case swaps in a version, an offset and a_out's arrival. In the third case a_out
        // names b_out, which does not exist, so a_out is reported unpaired.
        var json = """
            { "version": V, "useRangeTiles": 2, "arrivalOffsetTiles": O, "passages": [
              { "id": "a_out", "region": "a", "tileX": 1, "destination": "b", "arrival": "A", "label": "B" },
              { "id": "b_in", "region": "b", "tileX": 2, "destination": "a", "arrival": "a_out", "label": "A" } ] }
            """.Replace("V,", version + ",").Replace("O,", offset + ",").Replace("\"A\",", $"\"{arrival}\",");
        // The error code is the exception message itself.
        Assert.Equal(error, Assert.Throws<InvalidDataException>(() => RegionPassageCatalog.Parse(json)).Message);
    }
}
