/*
 * Checks that the realm board model turns a realm board message into display cards, taking names
 * and gateway shapes from the default realm catalog. It also checks that the model formats the
 * time left to the weekly reset. That time is a seconds count read against the millisecond clock
 * value passed with the update, so the countdown falls as later clock values are passed in.
 */
using Quavenia.Client;
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Tests.Client;

public sealed class C14_RealmBoardTests
{
    [Fact]
    public void C14_RealmBoard_DrawsEachRealmFromTheCatalogAndCountsDownToReset()
    {
        var catalog = RealmCatalog.LoadDefault();
        var model = new RealmBoardModel(catalog);
        Assert.Empty(model.Cards());
        // Before any update the board has no cards and the countdown text is empty.
        Assert.Equal("", model.Countdown(0));

        var combat = catalog.Combat[0];
        // The week's day list [1, 4] is zero-based: the card below shows it as days 2 and 5.
        var week = new RealmWeekMessage("gloom", ["swift_foes"], null, [1, 4], 3, "high");
        // 90_061 is the seconds left to reset, and 1_000 is the millisecond clock at receipt that
        // Countdown measures from.
        model.Update(new RealmBoardMessage(HandshakeProtocol.CurrentVersion, 2, 90_061,
            [new(catalog.Hub.Id, "here", 5, 300, null, true, null), new(combat.Id, "open", 12, 300, week, false, week),
             new("unknown_realm", "down", 0, 300, null, true, null)]), 1_000);

        var cards = model.Cards();
        Assert.Equal((catalog.Hub.Name, "You are here.", false, 0), (cards[0].Name, cards[0].StateText, cards[0].CanEnter, cards[0].ThreatPips));
        var open = cards[1];
        Assert.Equal((combat.Name, combat.Gateway.Shape, true, "***··", "many elites"), (open.Name, open.Shape, open.CanEnter, open.PipsText, open.EliteText));
        Assert.Equal(["This week: Gloom (not today)", "Modifiers: Swift Foes", "Calm on day 2 and 5"], open.WeekLines);
        Assert.Equal("Next week: Gloom", open.NextLines[0]);
        // A realm id the catalog lacks still gets a card, titled from the id itself and drawn with
        // a square shape.
        Assert.Equal(("Unknown Realm", "square"), (cards[2].Name, cards[2].Shape));

        // 90_061 s is 86_400 + 3_600 + 61, which is 1d 1h 1m with the spare second dropped; at
        // 61_000 ms, 60 s have passed, leaving 1d 1h 0m.
        Assert.Equal("Weekly reset in 1d 1h 1m", model.Countdown(1_000));
        Assert.Equal("Weekly reset in 1d 1h 0m", model.Countdown(61_000));
        // Once the reset time has passed, the countdown stays at zero.
        Assert.Equal("Weekly reset in 0d 0h 0m", model.Countdown(100_000_000));
    }
}
