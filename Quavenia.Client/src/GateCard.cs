using System.Collections.Generic;
using System.Linq;
using Quavenia.Domain;
using Quavenia.Protocol;

namespace Quavenia.Client;

/// <summary>
/// One realm card, drawn in full from the projection: the `GateDto`, never a key.
/// It folds the five gate facts and the dominion's elite signature together, so a
/// glance-blind player tells realms apart by shape, colour, count, and words. Where
/// the card was built from the one live gate, `CanEnter` is the read the server
/// itself made, not a shadow of it.
/// </summary>
public sealed record GateCard(
    string RealmId,
    string Name,
    string Role,
    string ColourHex,
    string ColourName,
    string Shape,
    string Meaning,
    string State,
    string StateText,
    bool CanEnter,
    int ThreatPips,
    string ThreatText,
    string PipsText,
    string EliteText,
    string EliteColourHex,
    string ElitePattern,
    IReadOnlyList<string> WeekLines,
    IReadOnlyList<string> NextLines)
{
}
