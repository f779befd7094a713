/*
 * Loads one immutable catalogue of paired region crossings, either from an embedded JSON resource
 * on first use of Default or from any JSON string through Parse, and rejects input that breaks
 * version, range or pairing rules. Callers look passages up by id or region, test whether a render
 * point is within reach of a passage's standing point, and compute where a traveller lands beside
 * the paired passage. Both position methods derive their points from WorldGenerator's surface
 * height for the given scope.
 */
using System.Text.Json;
using Quavenia.Domain;

namespace Quavenia.World;

/// <summary>
/// Passage connectors between regions. Immutable, v1-validated at load, embedded — there is
/// no runtime editing path.
/// </summary>
public sealed class RegionPassageCatalog
{
    public const int SupportedVersion = 1;

    /// <summary>
    /// Built on first access of Default and then reused, and Lazy's default mode lets only one
    /// thread run the loader; a missing resource throws InvalidOperationException.
    /// </summary>
    private static readonly Lazy<RegionPassageCatalog> Embedded = new(() =>
    {
        using Stream stream = typeof(RegionPassageCatalog).Assembly
            .GetManifestResourceStream("Quavenia.World.passages.v1.json")
                ?? throw new InvalidOperationException("Embedded passages.v1.json is missing.");
        using StreamReader reader = new(stream);
        return Parse(reader.ReadToEnd());
    });

    private readonly Dictionary<string, RegionPassage> _byId;

    private RegionPassageCatalog(
        int version,
        int useRange,
        int arrivalOffset,
        IReadOnlyList<RegionPassage> passages)
    {
        Version = version;
        UseRangeTiles = useRange;
        ArrivalOffsetTiles = arrivalOffset;
        Passages = passages;
        // Parse has already rejected duplicate ids, so ToDictionary cannot throw here, and lookups
        // are ordinal and case-sensitive.
        _byId = passages.ToDictionary(p => p.Id, StringComparer.Ordinal);
    }

    public int Version { get; }
    public int UseRangeTiles { get; }
    public int ArrivalOffsetTiles { get; }
    public IReadOnlyList<RegionPassage> Passages { get; }
    public static RegionPassageCatalog Default => Embedded.Value;

    public RegionPassage? Find(string? id) =>
        id is not null && _byId.TryGetValue(id, out RegionPassage? p) ? p : null;

    /// <summary>Passages anchored in a given region — that region's landmarks.</summary>
    public IEnumerable<RegionPassage> In(string region) =>
        Passages.Where(p => p.Region == region);

    /// <summary>The standing point beside a landmark tile, on that tile's surface.</summary>
    public static (long X, long Y) StandPoint(WorldScope scope, long tileX)
    {
        // Example: tileX 3 with surface 10 gives x = 3 × 16,000,000 + 8,000,000 = 56,000,000 and y
        // = 10 × 16,000,000 − 14,000,000 = 146,000,000, so x sits halfway through the tile's
        // 16,000,000 stride.
        WorldGenerator world = new(scope);
        long surface = world.SurfaceY(tileX);
        return (tileX * 16_000_000L + 8_000_000L,
            surface * 16_000_000L - 14_000_000L);
    }

    /// <summary>Is the render point within passage reach? Both axes are checked against the
    /// same range around the standing point.</summary>
    public bool InReach(WorldScope scope, RegionPassage passage, long x, long y)
    {
        if (scope.RegionId != passage.Region) return false;
        (long ax, long ay) = StandPoint(scope, passage.TileX);
        // Decimal keeps the subtraction and Math.Abs exact for extreme long inputs, where long
        // arithmetic could overflow. The test is a square: with UseRangeTiles 2, each axis
        // independently allows up to 32,000,000.
        decimal limit = (decimal)UseRangeTiles * 16_000_000m;
        return Math.Abs((decimal)x - ax) <= limit && Math.Abs((decimal)y - ay) <= limit;
    }

    /// <summary>Where a traveller arrives: a fixed stride away from the paired landmark, so
    /// the arrival does not sit on the twin's seam, which would make the gate circular.</summary>
    public (long X, long Y) ArrivalPoint(
        WorldScope sourceScope,
        RegionPassage passage,
        Func<string, WorldScope>? scopeOf = null)
    {
        RegionPassage partner = Find(passage.Arrival)
            ?? throw new InvalidOperationException("passage_arrival_unknown");
        // scopeOf lets the caller supply the partner region's scope; otherwise one is built from
        // the source's realm, seed and generator version with the partner's region swapped in.
        WorldScope partnerScope = scopeOf?.Invoke(partner.Region)
            ?? new WorldScope(sourceScope.RealmId, partner.Region, sourceScope.Seed, sourceScope.GeneratorVersion);
        // Parse requires |ArrivalOffsetTiles| > UseRangeTiles, so the arrival x lies beyond reach
        // of the partner's standing point. Example: offset 3 and range 2 put it 48,000,000 away
        // against a 32,000,000 limit.
        return StandPoint(partnerScope, partner.TileX + ArrivalOffsetTiles);
    }

    /// <summary>Strict load: version, ranges, and that every passage is paired with an
    /// existing opposite-direction passage — an unpaired crossing is an authoring error.</summary>
    public static RegionPassageCatalog Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        int version = root.GetProperty("version").GetInt32();
        if (version != SupportedVersion)
            throw new InvalidDataException("passages_version_unsupported");
        int useRange = root.GetProperty("useRangeTiles").GetInt32();
        int offset = root.GetProperty("arrivalOffsetTiles").GetInt32();
        // With range 2, offsets 3 to 16 and −16 to −3 pass.
        if (useRange is < 1 or > 8) throw new InvalidDataException("passages_use_range_invalid");
        if (Math.Abs(offset) <= useRange || Math.Abs(offset) > 16)
            throw new InvalidDataException("passages_arrival_offset_invalid");

        List<RegionPassage> passages = [];
        foreach (JsonElement entry in root.GetProperty("passages").EnumerateArray())
        {
            // A JSON null string becomes empty, and an absent property makes GetProperty throw;
            // arrival is checked only by the pairing pass below.
            RegionPassage passage = new(
                entry.GetProperty("id").GetString() ?? "",
                entry.GetProperty("region").GetString() ?? "",
                entry.GetProperty("tileX").GetInt64(),
                entry.GetProperty("destination").GetString() ?? "",
                entry.GetProperty("arrival").GetString() ?? "",
                entry.GetProperty("label").GetString() ?? "");
            if (!RegionIds.IsValidRegion(passage.Id) || !RegionIds.IsValidRegion(passage.Region)
                || !RegionIds.IsValidRegion(passage.Destination)
                || passage.Region == passage.Destination
                || passage.Label.Length is < 1 or > 48
                || Math.Abs(passage.TileX) > 1_000_000)
                throw new InvalidDataException("passage_invalid:" + passage.Id);
            passages.Add(passage);
        }
        if (passages.Count == 0) throw new InvalidDataException("passages_empty");
        // Counting here turns a duplicate into a named InvalidDataException rather than the
        // ArgumentException ToDictionary would throw.
        if (passages.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != passages.Count)
            throw new InvalidDataException("passage_id_duplicate");

        Dictionary<string, RegionPassage> byId = passages.ToDictionary(p => p.Id, StringComparer.Ordinal);
        foreach (RegionPassage passage in passages)
        {
            // Pairing is mutual: if A arrives at B, then B must exist, sit in A's destination,
            // lead back to A's region and name A as its own arrival, so a chain A→B→C fails at A.
            if (!byId.TryGetValue(passage.Arrival, out RegionPassage? pair)
                || pair.Region != passage.Destination
                || pair.Destination != passage.Region
                || pair.Arrival != passage.Id)
                throw new InvalidDataException("passage_unpaired:" + passage.Id);
        }
        return new RegionPassageCatalog(version, useRange, offset, passages);
    }
}
