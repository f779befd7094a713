/*
 * Immutable movement-intent record for JSON. Its constructor, which the deserializer also calls,
 * throws on any out-of-range value, so every instance holds a positive sequence, an axis in [-1,
 * 1] and a dodge direction of -1, 0 or 1.
 */
namespace Quavenia.Protocol;

using System.Text.Json.Serialization;

/// <summary>
/// Client-confirmed movement intent. Raw keyboard edges stay in the input
/// architecture; this contract carries deterministic intent only.
/// </summary>
public sealed record InputCommand
{
    [JsonConstructor]
    public InputCommand(
        ProtocolVersion protocolVersion, long sequence, double horizontalAxis, bool jumpPressed,
        bool jumpHeld = false, bool dropPressed = false, int dodgeDirection = 0)
    {
        if (dodgeDirection is < -1 or > 1)
            throw new ArgumentOutOfRangeException(nameof(dodgeDirection), "Dodge direction must be -1, 0 or 1.");

        ArgumentNullException.ThrowIfNull(protocolVersion);
        if (sequence <= 0) throw new ArgumentOutOfRangeException(nameof(sequence), "Input sequence must be positive.");
        // Rejects NaN and infinities as well as magnitudes past one: 1.0001 throws, while exactly
        // -1 and 1 are kept.
        if (!double.IsFinite(horizontalAxis) || horizontalAxis < -1d || horizontalAxis > 1d)
            throw new ArgumentOutOfRangeException(nameof(horizontalAxis), "Horizontal movement intent must be finite and in [-1, 1].");

        ProtocolVersion = protocolVersion;
        Sequence = sequence;
        HorizontalAxis = horizontalAxis;
        JumpPressed = jumpPressed;
        JumpHeld = jumpHeld;
        DropPressed = dropPressed;
        DodgeDirection = dodgeDirection;
    }

    public ProtocolVersion ProtocolVersion { get; }
    public long Sequence { get; }
    public double HorizontalAxis { get; }
    public bool JumpPressed { get; }
    public bool JumpHeld { get; }
    public bool DropPressed { get; }
    /// <summary>
    /// Zero is left out of the JSON. On reading, a missing value falls back to the parameter
    /// default of 0, so the record round-trips.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int DodgeDirection { get; }
}
