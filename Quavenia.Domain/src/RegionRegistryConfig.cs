/*
 * Turns the committed region registry JSON into a RegionRegistryConfig, throwing ArgumentException
 * at the first broken rule: version, then region count, ID format, uniqueness and owner timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quavenia.Domain;

/// <summary>The committed public controlled-world-region registry.</summary>
public sealed record RegionRegistryConfig(
    int Version,
    IReadOnlyList<string> Regions,
    int OwnerTimeoutSeconds
) {
  /// <summary>
  /// Web defaults read property names case-insensitively, so camelCase keys such as
  /// "ownerTimeoutSeconds" bind.
  /// </summary>
  public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

  /// <summary>Parses the committed registry and validates its fields.</summary>
  public static RegionRegistryConfig Parse(string json)
  {
    var config = JsonSerializer.Deserialize<RegionRegistryConfig>(json, Json)
      ?? throw new ArgumentException("Region registry is empty.");
    if (config.Version != 1)
      throw new ArgumentException(
        "Region registry version must be 1.");
    // The null check must come before the Any and Distinct calls below, which cannot run on a null
    // list.
    if (config.Regions is null or { Count: < 1 or > 64 })
      throw new ArgumentException(
        "Region registry needs 1 to 64 regions.");
    if (config.Regions.Any(r => !RegionIds.IsValidRegion(r)))
      throw new ArgumentException("Region IDs must be lowercase snake_case.");
    // A repeated ID such as ["north","north"] gives 1 distinct against a count of 2 and is
    // rejected.
    if (config.Regions.Distinct(StringComparer.Ordinal).Count() != config.Regions.Count)
      throw new ArgumentException("Region IDs must be unique.");
    // Both bounds are inclusive: 2 and 300 pass, 1 and 301 fail.
    if (config.OwnerTimeoutSeconds is < 2 or > 300)
      throw new ArgumentException("Owner timeout must be 2 to 300 seconds.");
    return config;
  }
}
