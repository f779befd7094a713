/*
 * Builds an id-keyed catalog from the human v2 equipment JSON the first time an item is requested,
 * and serves each item's atlas texture from a path-keyed cache. Get triggers Load lazily. Load
 * calls Texture for each item, so every atlas is cached while the catalog is built. Any invalid
 * entry throws and leaves the catalog unset, so the next Get parses the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;

namespace Quavenia.Client;

public static class CharacterEquipmentCatalog
{
    private static readonly Dictionary<string, Texture2D> Textures = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays null until a Load finishes without error; only then is the fully validated dictionary
    /// published.
    /// </summary>
    private static Dictionary<string, CharacterVisualItem>? _items;

    public static CharacterVisualItem Get(string id)
    {
        if (_items is null)
        {
            Load();
        }

        // An id absent from the file is reported as ArgumentException rather than returned as
        // null.
        return _items!.TryGetValue(id, out var item) ? item : throw new ArgumentException($"Unknown appearance asset: {id}");
    }

    public static Texture2D Texture(CharacterVisualItem item)
    {
        if (!Textures.TryGetValue(item.TexturePath, out var texture))
        {
            texture = GD.Load<Texture2D>(item.TexturePath) ?? throw new InvalidDataException("Missing appearance texture.");
            Textures.Add(item.TexturePath, texture);
        }

        return texture;
    }

    private static void Load()
    {
        using var document = JsonDocument.Parse(Godot.FileAccess.GetFileAsString("res://assets/quavenia/characters/chr_human_base_a/v2/items.json"));
        var root = document.RootElement;
        // Both the schema version and the rig id must match exactly, or nothing from the file is
        // used.
        if (root.GetProperty("schema_version").GetInt32() != 1 ||
            root.GetProperty("rig_id").GetString() != "human_layers_v2")
        {
            throw new InvalidDataException("Incompatible equipment profile.");
        }

        var catalog = new Dictionary<string, CharacterVisualItem>(StringComparer.Ordinal);
        var slots = new HashSet<string>(new[] { "hair", "head", "chest", "legs", "boots", "main_hand" });
        foreach (var item in root.GetProperty("items").EnumerateArray())
        {
            var id = item.GetProperty("asset_id").GetString()!;
            var slot = item.GetProperty("slot").GetString()!;
            var texturePath = item.GetProperty("texture").GetString()!;
            // Textures must sit under the quavenia asset root and may not contain "..", which
            // keeps paths from climbing out of it.
            if (!slots.Contains(slot) || !texturePath.StartsWith("res://assets/quavenia/", StringComparison.Ordinal) || texturePath.Contains(".."))
            {
                throw new InvalidDataException("Invalid equipment slot or texture path.");
            }

            var components = new Dictionary<string, Rect2>(StringComparer.Ordinal);
            foreach (var pair in item.GetProperty("components").EnumerateObject())
            {
                var region = pair.Value.EnumerateArray().Select(v => v.GetInt32()).ToArray();
                // Each component is [x, y, width, height] in pixels: four values, a non-negative
                // origin and a positive size, e.g. [0, 16, 32, 48].
                if (region.Length != 4 || region[0] < 0 || region[1] < 0 || region[2] <= 0 || region[3] <= 0)
                {
                    throw new InvalidDataException("Invalid equipment component region.");
                }

                components.Add(pair.Name, new Rect2(region[0], region[1], region[2], region[3]));
            }

            var catalogItem = new CharacterVisualItem(id, slot, texturePath, components, item.GetProperty("weapon_width").GetSingle());
            if (catalogItem.WeaponWidth < 1 || catalogItem.WeaponWidth > 40)
            {
                throw new InvalidDataException("Invalid weapon width.");
            }

            // A malformed atlas is an explicit catalog error.
            var texture = Texture(catalogItem);
            // Every item needs at least one region, and each region's far corner must fit the
            // atlas: [0, 16, 32, 48] ends at (32, 64), so it passes on a 64 by 64 texture but
            // fails on a 64 by 48 one.
            if (components.Count == 0 || components.Values.Any(r => r.End.X > texture.GetWidth() || r.End.Y > texture.GetHeight()))
            {
                throw new InvalidDataException("Equipment region exceeds its atlas.");
            }

            // A repeated asset_id fails the whole load instead of overwriting the earlier entry.
            if (!catalog.TryAdd(id, catalogItem))
            {
                throw new InvalidDataException("Duplicate equipment ID.");
            }
        }

        _items = catalog;
    }
}
