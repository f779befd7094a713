/*
 * Tests the character panels' client models: discipline progress rows, loadout locking and slot
 * moves, and which item details the cache still requests. Both panel tests share the discipline
 * state that Disciplines builds.
 */
using Quavenia.Client;
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Tests.Client;

public sealed class C10_CharacterPanelTests
{
    private static readonly ProtocolVersion Version = HandshakeProtocol.CurrentVersion;

    /// <summary>
    /// Striker is at level 4 with 1000 of 2000. Warden needs nothing more, which the first test
    /// reads as the maximum level.
    /// </summary>
    private static DisciplinePanelModel Disciplines()
    {
        var model = new DisciplinePanelModel();
        model.Update(new DisciplineStateMessage(Version, 1,
            [new("striker", 3000, 4, 1000, 2000), new("vanguard", 0, 1, 0, 100), new("warden", 99999, 50, 0, 0)]));
        return model;
    }

    [Fact]
    public void C10_DisciplinePanel_ShowsProgressAndTimeToNextLevel()
    {
        var model = Disciplines();
        var rows = model.Rows();
        Assert.Equal("1000 / 2000 to level 5 (about 17 min of focused play)", rows[0].Progress);
        Assert.Equal(("Maximum level", 1.0), (rows[2].Progress, rows[2].Fraction));
        // A discipline missing from the state counts as level 1.
        Assert.Equal((4, 1), (model.LevelOf("striker"), model.LevelOf("unknown")));
    }

    [Fact]
    public void C10_LoadoutPanel_LocksByDisciplineLevel_AndMovesAnAbilityRatherThanCopyingIt()
    {
        var loadout = new LoadoutPanelModel(AbilityCatalog.LoadDefault(), Disciplines());
        loadout.Update(new LoadoutStateMessage(Version, 1, false, ["lunge", null, null, null, null, null], []));

        Assert.True(loadout.CanAssign("execute", 0) is false && loadout.CanAssign("lunge", 0) && !loadout.CanAssign("nope", 0));
        var knife = loadout.Abilities().Single(a => a.Id == "throwing_knife");
        Assert.Equal((true, 0), (knife.Unlocked, knife.EquippedSlot));
        Assert.Equal("Locked: needs Striker 20 (you have 4).", loadout.Abilities().Single(a => a.Id == "execute").Detail);
        // EquippedSlot is one-based: lunge sits at index 0 and reports 1, while the unequipped
        // knife reports 0.
        Assert.Equal(1, loadout.Abilities().Single(a => a.Id == "lunge").EquippedSlot);
        // With takes a one-based slot, so slot 3 is index 2, and lunge leaves index 0 instead of
        // being copied.
        Assert.Equal(new string?[] { null, null, "lunge", null, null, null }, loadout.With(3, "lunge"));
        Assert.Equal("(empty)", loadout.Slots()[1].name);

        Assert.True(loadout.Pending.TryBegin("loadout", Guid.NewGuid(), 0));
        // A loadout command still in flight blocks any assignment.
        Assert.False(loadout.CanAssign("lunge", 10));
        Assert.Equal("An ability can only be equipped once.", LoadoutPanelModel.Explain("ability_duplicate"));
    }

    [Fact]
    public void C10_ItemDetailCache_AsksOnlyForWhatItLacks_BoundedPerRequest()
    {
        var cache = new ItemDetailCache();
        var wanted = Enumerable.Range(0, 50).Select(_ => Guid.NewGuid()).Append(Guid.Empty).ToArray();
        // The input is 50 new ids plus Guid.Empty, each listed twice. Duplicates and the empty id
        // are not asked for, and one request holds at most 40 ids.
        Assert.Equal(40, cache.Missing(wanted.Concat(wanted)).Count);
        Assert.Empty(cache.Missing([Guid.Empty]));
    }
}
