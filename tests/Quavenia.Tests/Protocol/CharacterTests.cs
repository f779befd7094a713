/*
 * Checks the character views built from owned items, relic and set data, and discipline levels.
 * The tests cover the equipment state with relic modifiers, stat totals and set bonuses, a set
 * whose tier requirement is not met, and the details and inspect messages. Helpers build
 * discipline snapshots and owned instances, so each test states only the gear and levels it cares
 * about.
 */
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Tests.Protocol;

public class CharacterTests
{
    static readonly ItemCatalog Items = ItemCatalog.LoadDefault();
    static readonly RelicCatalog Relics = RelicCatalog.LoadDefault(Items);
    static readonly CharacterViews Views = new(Items, Relics, DisciplineSettings.LoadDefault());

    /// <summary>
    /// Striker and vanguard levels come from the arguments and warden stays at 1; inspect later
    /// lists all three in that order.
    /// </summary>
    static DisciplineSnapshot Levels(int striker, int vanguard) =>
        new(Guid.NewGuid(), 1, [new(Discipline.Striker, 0, striker, 0, 0), new(Discipline.Vanguard, 0, vanguard, 0, 0), new(Discipline.Warden, 0, 1, 0, 0)]);

    static OwnedInstance Owned(string definition, string slot, string rarity = "common", RelicRoll? roll = null)
    {
        var id = Guid.NewGuid();
        // The binding info reuses the instance id, and roll! lets a null roll through for items
        // that are not relics.
        return new(id, definition, rarity, 50, 100, slot, new ItemBindingInfo(id, BindPolicy.None, null, BindState.Free, null), DateTimeOffset.UnixEpoch, roll!);
    }

    [Fact]
    public void P3_WornGearBecomesTheEquipmentStateWithItsRelicRollAndSetBonus()
    {
        var relic = Relics.Find("minebreaker")!;
        // Choosing steps - 1 takes the top step, so the rolled modifier equals its Max and the
        // blade counts as Perfect.
        var roll = RelicRules.Roll(relic, 1, steps => steps - 1);
        OwnedInstance[] worn = [Owned(relic.BaseItem, "main_hand", relic.Rarity, roll), .. Items.Sets.First(s => s.Discipline == "vanguard").Pieces.Select(p => Owned(p, Items.Find(p)!.Slot))];

        var state = Wire.Trip(Views.Equipment(Wire.V, worn, Levels(striker: 99, vanguard: 99)));

        var blade = state.Worn.Single(w => w.Slot == "main_hand").Item;
        var modifier = relic.Modifiers.Single();
        Assert.Equal(new RelicModifierMessage(modifier.Id, modifier.Min, modifier.Max, modifier.Max), blade.Modifiers.Single());
        Assert.True(blade.Perfect);
        var damage = blade.Stats.Single(s => s.Name == "damage");
        // Damage permille scales the blade's effective damage against the base item's common
        // damage; for example, 60 effective over 50 base gives 1200.
        Assert.Equal(damage.Effective * 1000 / Items.Stats(Items.Find(relic.BaseItem)!, "common")["damage"], state.Gear.DamagePermille);

        // The armour pieces are everything after the blade; their common defence and health sum
        // into the gear totals, and all three pieces make the set active with its value as the
        // guard gain.
        var armour = worn.Skip(1).Select(w => Items.Stats(Items.Find(w.DefinitionId)!, "common")).ToArray();
        Assert.Equal((armour.Sum(s => s["defence"]), armour.Sum(s => s["health"])), (state.Gear.Defence, state.Gear.HealthBonus));
        var set = Assert.Single(state.Sets);
        Assert.Equal((3, true), (set.Pieces, set.Active));
        Assert.Equal((3, true), (state.Worn[1].Item.SetPieces, state.Worn[1].Item.SetActive));
        Assert.Equal(set.Value, state.Gear.GuardGainPercent);
    }

    [Fact]
    public void P3_ASetWornBelowItsTiersRequirementShowsWhyItsBonusHoldsBack()
    {
        // Picks a vanguard set whose tier needs more than level 1 and wears it one level short, so
        // the bonus stays off, the reason names the requirement, and guard gain is 0.
        var set = Items.Sets.First(s => s.Discipline == "vanguard" && Items.TierOf(s.Tier).RequirementLevel > 1);
        var required = Items.TierOf(set.Tier).RequirementLevel;

        var state = Views.Equipment(Wire.V, [.. set.Pieces.Select(p => Owned(p, Items.Find(p)!.Slot))], Levels(1, required - 1));

        Assert.Equal((false, $"needs vanguard {required}", 0), (state.Sets[0].Active, state.Sets[0].InactiveReason, state.Gear.GuardGainPercent));
    }

    [Fact]
    public void P3_DetailsDropUnknownItemsAndInspectReportsLevelsAndWornItems()
    {
        var levels = Levels(12, 3);
        // no_such_item has no catalog entry, so the details keep only the iron blade; inspect's
        // loadout has slash in the first slot and null elsewhere.
        var details = Views.Details(Wire.V, [Owned("iron_blade", ""), Owned("no_such_item", "")], levels, []);
        var inspect = Wire.Trip(CharacterViews.Inspect(Wire.V, Guid.NewGuid(), "Ada", levels, ["slash", null!, null!, null!, null!, null!], details.Items));

        Assert.Equal("iron_blade", Assert.Single(details.Items).DefinitionId);
        Assert.Equal(["striker", "vanguard", "warden"], inspect.Disciplines.Select(d => d.Discipline));
        Assert.Equal(details.Items[0].Name, Assert.Single(inspect.Worn).Name);
        Assert.False(Wire.Trip(CharacterViews.NotFound(Wire.V, Guid.NewGuid())).Found);
        // A loadout naming slash twice and an equip request at version 1.22 are both refused by
        // their constructors.
        Assert.Throws<ArgumentException>(() => new LoadoutStateMessage(Wire.V, 0, false, ["slash", "slash", null, null, null, null], []));
        Assert.Throws<ArgumentException>(() => new EquipRequest(new ProtocolVersion(1, 22), Guid.NewGuid(), Guid.NewGuid(), "head"));
    }
}
