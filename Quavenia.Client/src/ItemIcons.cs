using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Quavenia.World;

namespace Quavenia.Client;

/// Item id -> its icon frame in the 16px item atlas (sheet frame N = N*16 x).
/// `Order` maps the item sheet; anything not listed gets the last ("unknown") frame.
public static class ItemIcons
{
    public const string SheetPath = "res://assets/quavenia/ui/ui_item_icons_02.png";
    public const string BiomeSheetPath = "res://assets/quavenia/ui/ui_item_icons_03.png";
    private static readonly string[] Order =
    [
        "dirt", "stone", "iron_ore", "timber", "wood_block", "wood_wall", "wood_platform", "door", "workbench",
        "forge", "chest", "torch", "leather", "fittings", "iron_ingot", "tempered_ingot", "weighted_pommel",
        "copper_pickaxe", "pickaxe", "copper_axe", "stone_axe", "wooden_hammer", "build_hammer", "ironblade",
        "wooden_shield", "hunting_bow", "unknown",
    ];
    /// biome materials sheet: 16px each, in one row
    private static readonly string[] BiomeOrder =
    [
        "sand", "sandstone", "snow", "ice", "mud", "clay", "slate", "basalt",
        "gravel", "obsidian", "copper_ore", "coal", "silver_ore", "deep_crystal",
        "copper_bar", "silver_bar", "silver_pickaxe", "pine_wood", "palm_wood", "cactus",
        "mangrove_wood", "fir_wood", "bucket", "water_bucket", "lava_bucket",
    ];
    /// <summary>
    /// Icons are built once per id and reused; the cache never shrinks.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Cache = new(StringComparer.Ordinal);
    private static Texture2D? _sheet, _biomeSheet;

    /// <summary>
    /// Biome ids are checked first, so an id listed on both sheets takes its biome icon. Frame N
    /// sits at x = N*16, so "stone" (1) is x 16 and "coal" (11) on the biome sheet is x 176.
    /// </summary>
    public static Texture2D For(string item)
    {
        if (Cache.TryGetValue(item, out var cached))
            return cached;
        // The item sheet loads on first use whether or not this id needs it; the biome sheet loads
        // only when a biome id is asked for.
        _sheet ??= GD.Load<Texture2D>(SheetPath);
        Texture2D icon;
        var biome = Array.IndexOf(BiomeOrder, item);
        if (biome >= 0)
        {
            _biomeSheet ??= GD.Load<Texture2D>(BiomeSheetPath);
            icon = new AtlasTexture { Atlas = _biomeSheet, Region = new Rect2(biome * 16, 0, 16, 16) };
        }
        else
        {
            // unmapped items (e.g. old saves) get the "unknown" frame
            var frame = Array.IndexOf(Order, item);
            // Relies on "unknown" staying the last entry of Order.
            if (frame < 0)
                frame = Order.Length - 1;
            icon = new AtlasTexture { Atlas = _sheet, Region = new Rect2(frame * 16, 0, 16, 16) };
        }
        Cache[item] = icon;
        return icon;
    }

    /// <summary>
    /// Listed ids get hand-picked names; any other id is title-cased with underscores as spaces,
    /// e.g. "iron_ore" gives "Iron Ore".
    /// </summary>
    public static string Name(string item) => item switch
    {
        "timber" => "Wood",
        "wood_block" => "Wood Block",
        "workbench" => "Work Bench",
        "wood_platform" => "Wood Platform",
        "wood_wall" => "Wood Wall",
        _ => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(item.Replace('_', ' ')),
    };

    /// an instance's own visual wins; otherwise pickaxes, axes, hammers and the
    /// ironblade map to their held sprite; anything else draws unarmed.
    public static string? HeldVisual(string item, string instanceVisual = "")
    {
        // An empty visual means the instance has none of its own.
        if (instanceVisual != "")
            return instanceVisual;
        // Order matters: an item counting as both pickaxe and axe draws as a pickaxe.
        if (HutContent.PickaxePower(item) > 0) return "tool_pickaxe_iron_01";
        if (HutContent.AxeDamage(item) > 0) return "tool_axe_stone_01";
        if (HutContent.IsHammer(item)) return "tool_buildhammer_basic_01";
        return item == "ironblade" ? "wep_sword_iron_01" : null;
    }
}
