/*
 * Holds the limits for homestead claims and their containers, plus a list of named protected world
 * areas, as one immutable record with two built-in profiles. The constructor stores every value,
 * copies the protected-area list and then calls Validate, so a constructor call with out-of-range
 * values throws instead of returning. Deserialize goes through the same JSON constructor, so
 * parsed documents are validated in the same way. ClaimMember is a separate small record that
 * pairs a character, its role and the character that granted the role.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quavenia.World;

/// <summary>Explicit replaceable world-owner configuration.</summary>
public sealed record HomesteadConfiguration
{
    /// <summary>Default replaceable hub crossing excluded from homestead allocation.</summary>
    public static HomesteadConfiguration Hub { get; } = new(
        1, 1, 32, 24, 32, 24, 768, 1, 768, 256, -64, 128, 16, 32, 128,
        [
            new ProtectedWorldArea(
                "first_landing_platform",
                ProtectedAreaKind.EntryPlatform,
                new TileRectangle(-4000, -4000, 8001, 8001))
        ]);

    /// <summary>Admitted default prototype/development profile, not final world sizing.</summary>
    public static HomesteadConfiguration Default { get; } = new(
        1, 1, 32, 24, 32, 24, 768, 1, 768, 256, -64, 128, 16, 32, 128,
        [
            new ProtectedWorldArea("starter_landmark", ProtectedAreaKind.Landmark, new TileRectangle(4, -4, 7, 132)),
            new ProtectedWorldArea("starter_public_corridor", ProtectedAreaKind.PublicCorridor, new TileRectangle(-16, -4, 16, 132))
        ]);

    /// <summary>Creates and validates the admitted configuration value.</summary>
    [JsonConstructor]
    public HomesteadConfiguration(
        int version,
        long protectionRevision,
        int defaultClaimWidthTiles,
        int defaultClaimHeightTiles,
        int maximumClaimWidthTiles,
        int maximumClaimHeightTiles,
        long maximumClaimAreaTiles,
        int maximumClaimsPerCharacter,
        long maximumTotalClaimAreaTilesPerCharacter,
        int maximumClaimsPerRegion,
        long minimumClaimY,
        long maximumClaimBottomExclusive,
        int maximumContainersPerClaim,
        int defaultContainerCapacitySlots,
        int maximumContainerCapacitySlots,
        IReadOnlyList<ProtectedWorldArea> protectedAreas)
    {
        // The scalars are assigned before validation because Validate reads them back through the
        // properties.
        Version = version;
        ProtectionRevision = protectionRevision;
        DefaultClaimWidthTiles = defaultClaimWidthTiles;
        DefaultClaimHeightTiles = defaultClaimHeightTiles;
        MaximumClaimWidthTiles = maximumClaimWidthTiles;
        MaximumClaimHeightTiles = maximumClaimHeightTiles;
        MaximumClaimAreaTiles = maximumClaimAreaTiles;
        MaximumClaimsPerCharacter = maximumClaimsPerCharacter;
        MaximumTotalClaimAreaTilesPerCharacter = maximumTotalClaimAreaTilesPerCharacter;
        MaximumClaimsPerRegion = maximumClaimsPerRegion;
        MinimumClaimY = minimumClaimY;
        MaximumClaimBottomExclusive = maximumClaimBottomExclusive;
        MaximumContainersPerClaim = maximumContainersPerClaim;
        DefaultContainerCapacitySlots = defaultContainerCapacitySlots;
        MaximumContainerCapacitySlots = maximumContainerCapacitySlots;
        // ToArray takes a snapshot, so later changes to the caller's list cannot change a
        // configuration that has already been validated.
        ArgumentNullException.ThrowIfNull(protectedAreas);
        ProtectedAreas = protectedAreas.ToArray();
        // Throwing here stops the object from being returned, so the caller never receives a
        // configuration that failed these checks.
        Validate();
    }

    public int Version { get; }
    public long ProtectionRevision { get; }
    public int DefaultClaimWidthTiles { get; }
    public int DefaultClaimHeightTiles { get; }
    public int MaximumClaimWidthTiles { get; }
    public int MaximumClaimHeightTiles { get; }
    /// <summary>
    /// Both built-in profiles use 768, which is exactly 32 × 24, so one claim at the maximum width
    /// and height uses the whole area allowance.
    /// </summary>
    public long MaximumClaimAreaTiles { get; }
    public int MaximumClaimsPerCharacter { get; }
    public long MaximumTotalClaimAreaTilesPerCharacter { get; }
    public int MaximumClaimsPerRegion { get; }
    /// <summary>
    /// The vertical range is half-open. MinimumClaimY is inclusive and MaximumClaimBottomExclusive
    /// is exclusive, so the profiles' -64 and 128 allow 192 rows.
    /// </summary>
    public long MinimumClaimY { get; }
    public long MaximumClaimBottomExclusive { get; }
    public int MaximumContainersPerClaim { get; }
    public int DefaultContainerCapacitySlots { get; }
    public int MaximumContainerCapacitySlots { get; }
    public IReadOnlyList<ProtectedWorldArea> ProtectedAreas { get; }

    /// <summary>Parses only the strict protection document format; it does not read files.</summary>
    public static HomesteadConfiguration Deserialize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The web defaults give camelCase property names and case-insensitive matching. The enum
        // converter reads enum values written as camelCase strings.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
        // The JSON literal null deserializes to null, and that case is turned into a JsonException
        // here.
        return JsonSerializer.Deserialize<HomesteadConfiguration>(json, options)
            ?? throw new JsonException("Homestead configuration was empty.");
    }

    /// <summary>Validates complete configuration without honouring weakening values.</summary>
    public void Validate()
    {
        if (Version != 1)
            throw new ArgumentOutOfRangeException(nameof(Version), "Only homestead configuration version 1 is supported.");
        if (ProtectionRevision < 1)
            throw new ArgumentOutOfRangeException(nameof(ProtectionRevision));
        // Each default dimension must lie between 1 and its cap. The profiles' defaults of 32 by
        // 24 equal their caps, so both pass exactly at the limit.
        if (DefaultClaimWidthTiles < 1 || DefaultClaimWidthTiles > MaximumClaimWidthTiles ||
            DefaultClaimHeightTiles < 1 || DefaultClaimHeightTiles > MaximumClaimHeightTiles)
        {
            throw new ArgumentOutOfRangeException(nameof(DefaultClaimWidthTiles), "Default claim dimensions must fit within their configured caps.");
        }
        // The per-character total must be at least one full claim. In the profiles the total of
        // 768 equals the per-claim area, so a character can hold one maximal claim.
        if (MaximumClaimWidthTiles is < 1 or > 256 ||
            MaximumClaimHeightTiles is < 1 or > 256 ||
            MaximumClaimAreaTiles is < 1 or > 65_536 ||
            MaximumClaimsPerCharacter is < 1 or > 64 ||
            MaximumTotalClaimAreaTilesPerCharacter < MaximumClaimAreaTiles ||
            MaximumTotalClaimAreaTilesPerCharacter > 1_000_000 ||
            MaximumClaimsPerRegion is < 1 or > 256)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumClaimAreaTiles), "Claim limits are outside supported prototype bounds.");
        }
        // This rejects, for example, a width cap of 200 combined with an area cap of 100, since a
        // claim one tile high could never reach that width.
        if (MaximumClaimWidthTiles > MaximumClaimAreaTiles || MaximumClaimHeightTiles > MaximumClaimAreaTiles)
            throw new ArgumentException("Claim width and height caps cannot exceed the per-claim area cap.");
        if (MinimumClaimY >= MaximumClaimBottomExclusive)
            throw new ArgumentException("The supported claim vertical range is empty.");
        // With the profiles' values of 16 containers, 32 default slots and 128 maximum slots, all
        // of these checks pass.
        if (MaximumContainersPerClaim is < 1 or > 128 ||
            DefaultContainerCapacitySlots is < 1 ||
            DefaultContainerCapacitySlots > MaximumContainerCapacitySlots ||
            MaximumContainerCapacitySlots is < 1 or > 200)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumContainersPerClaim), "Container limits are outside supported prototype bounds.");
        }
        // The null test comes before the Select, and || short-circuits, so the Id lookup never
        // dereferences a null entry. Ids are compared ordinally, so names that differ only in case
        // count as different.
        if (ProtectedAreas.Count is < 1 or > 32 ||
            ProtectedAreas.Any(static area => area is null) ||
            ProtectedAreas.Select(static area => area.Id).Distinct(StringComparer.Ordinal).Count() != ProtectedAreas.Count)
        {
            throw new ArgumentException("Configuration must contain 1–32 uniquely named protected areas.", nameof(ProtectedAreas));
        }
    }
}

/// <summary>One durable owner/declared member on a bounded claim.</summary>
public sealed record ClaimMember(Guid CharacterId, ClaimRole Role, Guid GrantedByCharacterId);
