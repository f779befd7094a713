using System.Text.Json.Serialization;
using Quavenia.Domain;
using Quavenia.World;

namespace Quavenia.Protocol;

/// <summary>A player's movement/action request, validated on construction.</summary>
public sealed record MineInputRequest
{
    /// <param name="sequence">Input sequence number, starting at 1.</param>
    /// <param name="moveX">Horizontal move intent: -1, 0, or 1.</param>
    /// <param name="jump">Jump intent.</param>
    /// <param name="interact">Interact intent.</param>
    /// <param name="dodge">Dodge intent.</param>
    /// <param name="slot">Slot index, at most 6.</param>
    /// <param name="targetId">Optional target identifier.</param>
    [JsonConstructor]
    public MineInputRequest(ProtocolVersion protocolVersion, long sequence, int moveX, bool jump, bool interact, bool dodge, byte slot, string? targetId)
    {
        MineProtocol.Require(protocolVersion);
        // Because && binds tighter than ||, the target ID is checked only when it is present. Slot
        // is a byte, so it cannot be negative and only its upper bound is tested.
        if (sequence < 1 || moveX is < -1 or > 1 || slot > 6 ||
            targetId is not null && !MineProtocol.IsId(targetId))
            throw new ArgumentException("Mine input fields are invalid.");
        (ProtocolVersion, Sequence, MoveX, Jump, Interact, Dodge, Slot, TargetId) = (protocolVersion, sequence, moveX, jump, interact, dodge, slot, targetId);
    }

    public ProtocolVersion ProtocolVersion { get; }
    public long Sequence { get; }
    public int MoveX { get; }
    public bool Jump { get; }
    public bool Interact { get; }
    public bool Dodge { get; }
    public byte Slot { get; }
    public string? TargetId { get; }
}
