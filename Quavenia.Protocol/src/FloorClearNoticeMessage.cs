/*
 * Carries a floor-clear countdown and a protected-kept count, checked once in the JSON constructor
 * so every instance holds in-range values.
 */
using System.Text.Json.Serialization;

namespace Quavenia.Protocol;

/// <summary>Coalesced internal floor-clear warning addressed to one character agent.</summary>
public sealed record FloorClearNoticeMessage
{
    [JsonConstructor]
    public FloorClearNoticeMessage(ProtocolVersion protocolVersion, int secondsLeft, int protectedKept)
    {
        EconomyProtocol.Require(protocolVersion);
        // Both bounds are inclusive, so secondsLeft of 600 passes and 601 throws. One shared
        // message does not say which field failed.
        if (secondsLeft < 0 || secondsLeft > 600 || protectedKept < 0 || protectedKept > 10_000)
        {
            throw new ArgumentException("Floor clear notice fields are invalid.");
        }
        ProtocolVersion = protocolVersion;
        SecondsLeft = secondsLeft;
        ProtectedKept = protectedKept;
    }
    public ProtocolVersion ProtocolVersion { get; }
    public int SecondsLeft { get; }
    public int ProtectedKept { get; }
}
