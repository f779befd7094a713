using System;
using System.Collections.Generic;
using System.Linq;
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Client;

/// <summary>
/// What the gateway board holds: the last board the server sent, when it arrived, and each realm on it as a card drawn
/// from the realm catalog. Pure, so the board's wording is testable without Godot.
/// </summary>
public sealed class RealmBoardModel
{
    private readonly RealmCatalog _realms;

    public RealmBoardModel(RealmCatalog? realms = null) => _realms = realms ?? RealmCatalog.LoadDefault();

    public RealmBoardMessage? Board { get; private set; }
    /// <summary>The client clock, in milliseconds, when <see cref="Board"/> arrived; the reset countdown runs from it.</summary>
    public double ReceivedAtMilliseconds { get; private set; }

    public void Update(RealmBoardMessage board, double nowMilliseconds)
    {
        Board = board;
        ReceivedAtMilliseconds = nowMilliseconds;
    }

    /// <summary>The time left to the weekly reset: the board's figure less the time since it arrived, never below zero.</summary>
    public string Countdown(double nowMilliseconds)
    {
        if (Board is null) return "";
        var left = Math.Max(0L, Board.SecondsToReset - (long)((nowMilliseconds - ReceivedAtMilliseconds) / 1000));
        return $"Weekly reset in {left / 86400}d {left % 86400 / 3600}h {left % 3600 / 60}m";
    }

    /// <summary>One card per realm on the board, in the board's order.</summary>
    public IReadOnlyList<GateCard> Cards() => Board?.Realms.Select(Card).ToArray() ?? [];

    private GateCard Card(RealmCardMessage card)
    {
        // A realm the catalog does not know still gets a card, named from its id, in the neutral square.
        var realm = _realms.Find(card.RealmId);
        var gateway = realm?.Gateway ?? new RealmGatewayStyle("c5c9ba", "Grey", "square", "A gate this client does not know");
        var week = card.Current;
        var pips = week?.ThreatPips ?? 0;
        var (eliteText, eliteColour) = week?.EliteLevel switch
        {
            "low" => ("few elites", "a8dc7a"),
            "high" => ("many elites", "f08a6a"),
            "normal" => ("elites", "efcf83"),
            _ => ("", "c9b48e"),
        };
        var stateText = card.State switch
        {
            "here" => "You are here.",
            "open" => $"The gate is open: {card.Players} of {card.Capacity} inside.",
            "full" => "The gate is full. Wait for a place to free up.",
            _ => "The gate is quiet. Try again shortly.",
        };
        return new GateCard(card.RealmId, realm?.Name ?? ItemTooltip.Titled(card.RealmId), realm?.Role ?? "", gateway.Colour,
            gateway.ColourName, gateway.Shape, gateway.Meaning, card.State, stateText, card.State == "open", pips,
            pips > 0 ? $"Threat {pips}/5" : "", new string('*', pips) + new string('·', Math.Max(0, 5 - pips)), eliteText,
            eliteColour, week?.EliteLevel ?? "",
            week is null ? [] : Lines("This week", week, card.ConditionActiveToday),
            card.Next is { } next ? Lines("Next week", next, true) : []);
    }

    private static IReadOnlyList<string> Lines(string title, RealmWeekMessage week, bool conditionOn) =>
    [
        $"{title}: {ItemTooltip.Titled(week.Condition)}{(conditionOn ? "" : " (not today)")}",
        week.Modifiers.Count == 0 ? "No modifiers" : "Modifiers: " + string.Join(", ", week.Modifiers.Select(ItemTooltip.Titled)),
        .. week.RareBiome is { } biome ? new[] { "Rare find: " + ItemTooltip.Titled(biome) } : [],
        "Calm on day " + string.Join(" and ", week.CalmDays.Select(d => d + 1)),
    ];
}
