namespace Quavenia.Client;

/// Pure, testable.
public static class InteractionHints
{
    public static HoverHint Resolve(in HoverFacts f)
    {
        // The UI covers the tile, so no world hint applies.
        if (f.OverUi) return HoverHint.None;
        // A weapon swing hits what the body already faces; nothing about the tile under the cursor is relevant,
        // so it never owes a reason.
        if (f.Weapon) return new HoverHint(CursorMode.Attack, true, true, null, "");

        // A held placeable takes priority over opening, so a placeable item over a chest or door
        // is handled as placement further down.
        if (f.InteractableName is not null && !f.Placeable)
            return Check(f, new HoverHint(CursorMode.Interact, true, true, null, $"{{interact}} Open {f.InteractableName}"), false);
        if (f.PickaxePower > 0)
        {
            // A building is checked before the terrain tests, so a pickaxe breaks buildings
            // whether or not the tile is solid.
            if (f.BuildingHere) return Check(f, new HoverHint(CursorMode.Mine, true, true, null, $"Break {f.TargetName}"), false);
            if (!f.TerrainSolid) return HoverHint.None;
            // Unbreakable shows the bare target name without a verb and skips Check entirely.
            if (!f.Breakable) return new HoverHint(CursorMode.Mine, true, false, "unbreakable", f.TargetName);
            var hint = new HoverHint(CursorMode.Mine, true, true, null, $"Mine {f.TargetName}");
            // The hint stays in Mine mode but turns invalid, and Check then returns it unchanged,
            // so a weak pickaxe is reported even when the tile is also out of range.
            if (f.RequiredPickaxePower > f.PickaxePower) hint = hint with { Valid = false, Reason = "pickaxe_too_weak" };
            return Check(f, hint, terrain: true);
        }
        if (f.Axe)
            return f.TreeHere ? Check(f, new HoverHint(CursorMode.Chop, true, true, null, $"Chop {f.TargetName}"), false) : HoverHint.None;
        if (f.Hammer)
            return f.BackWallHere ? Check(f, new HoverHint(CursorMode.Hammer, true, true, null, "Remove wall"), false) : HoverHint.None;
        if (f.Bucket)
            // No "Fill"/"Pour" verb in normal text and no spell syntax leaking into it.
            return Check(f, new HoverHint(CursorMode.Pour, true, true, null, ""), false);
        // What the TARGET is, not what is held: "Place Campfire" / "Place Chest" / "Place Door" (never the
        // item's own name). With no immediate refusal it reads as a prompt; the server still decides.
        if (f.Placeable)
        {
            // Valid only when no rejection is known yet; a known rejection code passes straight
            // through Check.
            var hint = new HoverHint(CursorMode.Place, true, f.PlacementRejection is null, f.PlacementRejection, $"Place {f.TargetName}");
            return Check(f, hint, false);
        }

        return HoverHint.None;
    }

    /// <summary>
    /// Applies shared refusals in a fixed order and keeps the first one: an earlier refusal such as
    /// pickaxe_too_weak is never replaced by out_of_range. Range comes before protection,
    /// protection before claim.
    /// </summary>
    private static HoverHint Check(in HoverFacts f, HoverHint hint, bool terrain)
    {
        if (!hint.Valid) return hint;
        if (!f.InRange) return hint with { Valid = false, Reason = "out_of_range" };
        // Protection only applies to terrain mining; breaking a building, chopping or removing a
        // wall skips this check.
        if (terrain && f.Protected) return hint with { Valid = false, Reason = "protected_area" };
        if ((hint.Mode is CursorMode.Mine or CursorMode.Chop or CursorMode.Hammer) && f.ClaimDenied)
            return hint with { Valid = false, Reason = "claim_permission_denied" };
        return hint;
    }

    /// The stable rejection code reused end to end in feedback and tests. Friendly, calm text.
    public static string Explain(string code) => code switch
    {
        null => "",
        "axe_required" => "You need an axe to chop trees.",
        "tool_required" => "You need the right tool for that.",
        "pickaxe_too_weak" => "This block needs a stronger pickaxe.",
        "unbreakable" => "This can't be broken.",
        "item_not_held" => "Hold the item you want to place.",
        "station_missing_or_out_of_range" => "You need to be near the right crafting station.",
        "inventory_full" => "Your inventory is full.",
        "chest_requires_claim" => "Chests can only be placed inside a claim you can build in.",
        "chest_not_empty" => "Empty the chest before breaking it.",
        "chest_already_opened" => "Someone has already opened this chest.",
        "claim_permission_denied" => "You don't have permission to build here.",
        "support_required" => "That needs something to rest on.",
        "tile_occupied" => "Something is already there.",
        "protected_area" => "That area is protected.",
        "out_of_range" => "That's too far away.",
        "cannot_drop_unique_item" => "Crafted gear can't be dropped yet.",
        "ingredients_missing" => "You don't have the materials.",
        "profession_locked" => "Your Blacksmith level is too low.",
        "no_liquid" => "There's not enough liquid there to fill the bucket.",
        _ => code.Replace('_', ' '),   // a calm fallback, never a raw enum as an actionable message
    };
}
