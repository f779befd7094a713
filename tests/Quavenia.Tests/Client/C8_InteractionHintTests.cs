using Quavenia.Client;

namespace Quavenia.Tests.Client;

public sealed class C8_InteractionHintTests
{
    private static readonly HoverFacts Pickaxe = new(
        OverUi: false, PickaxePower: 2, Axe: false, Hammer: false, Placeable: false, Weapon: false, Bucket: false,
        InRange: true, TargetName: "Stone", TerrainSolid: true, RequiredPickaxePower: 1, Breakable: true, BuildingHere: false,
        BackWallHere: false, TreeHere: false, InteractableName: null!, PlacementRejection: null, Protected: false, ClaimDenied: false);

    [Fact]
    public void C8_InteractionHints_NameTheVerbForWhatIsHeld()
    {
        Assert.Equal(new HoverHint(CursorMode.Mine, true, true, null, "Mine Stone"), InteractionHints.Resolve(Pickaxe));
        Assert.Equal(HoverHint.None, InteractionHints.Resolve(Pickaxe with { OverUi = true }));
        Assert.Equal(CursorMode.Attack, InteractionHints.Resolve(Pickaxe with { Weapon = true }).Mode);
        Assert.Equal("{interact} Open Chest", InteractionHints.Resolve(Pickaxe with { InteractableName = "Chest" }).Label);
        Assert.Equal(HoverHint.None, InteractionHints.Resolve(Pickaxe with { PickaxePower = 0, Axe = true }));
        var place = InteractionHints.Resolve(Pickaxe with { PickaxePower = 0, Placeable = true, TargetName = "Door", PlacementRejection = "tile_occupied" });
        Assert.Equal((CursorMode.Place, false, "tile_occupied", "Place Door"), (place.Mode, place.Valid, place.Reason, place.Label));
    }

    [Theory]
    [InlineData(3, true, false, false, "pickaxe_too_weak")] // the first refusal is kept over out_of_range
    [InlineData(1, false, true, true, "out_of_range")]
    [InlineData(1, true, true, true, "protected_area")]
    [InlineData(1, true, false, true, "claim_permission_denied")]
    public void C8_InteractionHints_KeepTheFirstRefusal(int required, bool inRange, bool protectedArea, bool claimDenied, string reason)
    {
        var hint = InteractionHints.Resolve(Pickaxe with
        {
            RequiredPickaxePower = required, InRange = inRange, Protected = protectedArea, ClaimDenied = claimDenied,
        });
        Assert.Equal((false, reason), (hint.Valid, hint.Reason));
        Assert.NotEqual(reason.Replace('_', ' '), InteractionHints.Explain(reason));
    }
}
