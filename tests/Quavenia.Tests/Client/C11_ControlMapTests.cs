/*
 * Tests the rebindable control map: conflicts and swaps, refusals, resets that cascade through
 * clashes, loading saved overrides, and the check on defaults. Map builds a fresh map with three
 * actions, a default for a nonexistent action, and a validator refusing f13.
 */
using Quavenia.Client;

namespace Quavenia.Tests.Client;

public sealed class C11_ControlMapTests
{
    private static ControlMap Map() => new(
        [new("jump", "Jump"), new("dodge", "Dodge"), new("throw_item", "Throw")],
        new Dictionary<string, string> { ["jump"] = "Space", ["dodge"] = "shift", ["throw_item"] = "q", ["gone"] = "x" },
        binding => binding != "f13");

    [Fact]
    public void C11_ControlMap_RebindsSwapsAndSavesOnlyOverrides()
    {
        var map = Map();
        Assert.Equal(RebindOutcome.Applied, map.Rebind("throw_item", "T").Outcome);
        // Bindings are trimmed and lower-cased, so "SHIFT " clashes with dodge's shift, and jump
        // keeps space.
        var conflict = map.Rebind("jump", "SHIFT ");
        Assert.Equal((RebindOutcome.Conflict, "dodge", "space"), (conflict.Outcome, conflict.OtherAction, map.Binding("jump")));
        Assert.True(map.Rebind("jump", "shift", swap: true) is { Outcome: RebindOutcome.Swapped, Accepted: true });
        Assert.Equal(("shift", "space"), (map.Binding("jump"), map.Binding("dodge")));
        Assert.True(map.ConflictFree);

        // Every action now differs from its default, so all three appear, stored lower-case.
        Assert.Equal(new Dictionary<string, string> { ["jump"] = "shift", ["dodge"] = "space", ["throw_item"] = "t" }, map.Overrides());
        map.ResetAll();
        Assert.Empty(map.Overrides());
    }

    [Theory]
    [InlineData("gone", "z", RebindOutcome.Unknown)]
    [InlineData("jump", "f13", RebindOutcome.Invalid)]
    [InlineData("jump", " ", RebindOutcome.Invalid)]
    [InlineData("jump", "SPACE", RebindOutcome.Unchanged)]
    public void C11_ControlMap_RefusesWhatItCannotBind(string action, string binding, RebindOutcome outcome)
    {
        var result = Map().Rebind(action, binding);
        Assert.Equal((outcome, false), (result.Outcome, result.Accepted));
    }

    [Fact]
    public void C11_ControlMap_ResetCascadesUntilNothingClashes_AndLoadReportsClashes()
    {
        var map = Map();
        map.Rebind("jump", "e");
        map.Rebind("dodge", "space");
        map.Rebind("throw_item", "shift");
        // Jump goes back to space and clashes with dodge. Dodge's reset to shift then clashes with
        // throw_item, which returns to q. The list names each reset in order.
        Assert.Equal(["jump", "dodge", "throw_item"], map.Reset("jump"));
        Assert.True(map.ConflictFree);

        var problems = Map().Load(new Dictionary<string, string> { ["dodge"] = "q", ["jump"] = "e", ["throw_item"] = "f13" });
        Assert.Equal(["dodge: Conflict with throw_item", "throw_item: Invalid"], problems);
        var swapped = Map();
        // A saved swap loads cleanly, though each binding alone would clash with the other's
        // default.
        Assert.Empty(swapped.Load(new Dictionary<string, string> { ["jump"] = "shift", ["dodge"] = "space" }));
        Assert.Equal(("shift", "space"), (swapped.Binding("jump"), swapped.Binding("dodge")));
        // Defaults that differ only by case collide.
        Assert.Throws<ArgumentException>(() => new ControlMap([new("a", "A"), new("b", "B")],
            new Dictionary<string, string> { ["a"] = "k", ["b"] = "K" }, _ => true));
    }
}
