/*
 * Decodes one client input command from JSON under strict checks, returning either the command or
 * a short rejection code. Input passes in order through a null check, a UTF-8 byte limit, a
 * depth-limited parse, a duplicate-key check, an allowed-name check, an exact field count, and
 * then typed checks on version, sequence, axis, flags and the optional dodge. The first failing
 * check decides the code, and malformed_payload is the fallback. Serialize just delegates to
 * ProtocolCodec.
 */
using System.Text;
using System.Text.Json;

namespace Quavenia.Protocol;

public static class InputCommandCodec
{
    /// <summary>
    /// Counted in UTF-8 bytes, not characters; for example, 200 characters including 30 two-byte
    /// characters measure 230 bytes.
    /// </summary>
    public const int MaximumInputCommandBytes = 256;
    public const int RequiredProtocolMinor = 2;
    /// <summary>
    /// dodgeDirection is accepted only from this minor on; an older minor that sends it gets
    /// input_field_unsupported.
    /// </summary>
    public const int DodgeProtocolMinor = 12;
    /// <summary>
    /// Deeper nesting makes Parse throw JsonException, which is reported as malformed_payload.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new() { MaxDepth = 8 };
    /// <summary>
    /// Also drives the count check: six fields are required, or seven when dodgeDirection is
    /// present.
    /// </summary>
    private static readonly HashSet<string> InputFields = new(StringComparer.Ordinal)
    {
        "protocolVersion",
        "sequence",
        "horizontalAxis",
        "jumpPressed",
        "jumpHeld",
        "dropPressed",
        "dodgeDirection"
    };

    private static readonly HashSet<string> VersionFields = new(StringComparer.Ordinal) { "major", "minor" };

    public static string Serialize(InputCommand command) => ProtocolCodec.Serialize(command);

    /// <summary>
    /// On success, command is set and rejectionCode is empty; on failure, command stays null and
    /// rejectionCode names the first failed check.
    /// </summary>
    public static bool TryDeserialize(
        string? json,
        out InputCommand? command,
        out string rejectionCode)
    {
        command = null;
        // Kept for null input, a non-object root, duplicate keys, missing fields, non-boolean
        // flags and parse errors.
        rejectionCode = "malformed_payload";
        if (json is null)
        {
            return false;
        }

        // Measured before parsing, so oversized text never reaches the JSON parser.
        if (Encoding.UTF8.GetByteCount(json) > MaximumInputCommandBytes)
        {
            rejectionCode = "payload_too_large";
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(json, DocumentOptions);
            JsonElement root = document.RootElement;
            // ReadUniqueObject returns null on a repeated name, so duplicates are malformed rather
            // than last-one-wins.
            if (root.ValueKind is not JsonValueKind.Object ||
                ReadUniqueObject(root) is not { } fields)
            {
                return false;
            }

            // Runs before the count check, so an extra unknown field reports
            // input_field_unsupported, not malformed_payload.
            if (fields.Keys.Any(field => !InputFields.Contains(field)))
            {
                rejectionCode = "input_field_unsupported";
                return false;
            }

            bool hasDodge = fields.TryGetValue("dodgeDirection", out JsonElement dodgeElement);
            // All keys are known and unique here, so a count of 6 (7 with dodge) means every
            // required field exists.
            if (fields.Count != InputFields.Count - (hasDodge ? 0 : 1) ||
                !fields.TryGetValue("protocolVersion", out JsonElement versionElement) ||
                !fields.TryGetValue("sequence", out JsonElement sequenceElement) ||
                !fields.TryGetValue("horizontalAxis", out JsonElement axisElement) ||
                !fields.TryGetValue("jumpPressed", out JsonElement jumpPressedElement) ||
                !fields.TryGetValue("jumpHeld", out JsonElement jumpHeldElement) ||
                !fields.TryGetValue("dropPressed", out JsonElement dropPressedElement))
            {
                return false;
            }

            if (!TryReadProtocolVersion(versionElement, out ProtocolVersion protocolVersion))
            {
                rejectionCode = "protocol_unsupported";
                return false;
            }

            // A version with the current major and minor 1 is rejected; minor 2 and above passes.
            if (protocolVersion.Major != HandshakeProtocol.CurrentVersion.Major ||
                protocolVersion.Minor < RequiredProtocolMinor)
            {
                rejectionCode = "protocol_unsupported";
                return false;
            }

            // Must be a positive integer that fits in a long; 0, -3, 1.5 and values beyond Int64
            // all give sequence_invalid.
            if (sequenceElement.ValueKind is not JsonValueKind.Number ||
                !sequenceElement.TryGetInt64(out long sequence) ||
                sequence <= 0)
            {
                rejectionCode = "sequence_invalid";
                return false;
            }

            // Inclusive range, so -1.0 and 1.0 pass while 1.01 fails.
            if (axisElement.ValueKind is not JsonValueKind.Number ||
                !axisElement.TryGetDouble(out double axis) ||
                !double.IsFinite(axis) ||
                axis is < -1.0 or > 1.0)
            {
                rejectionCode = "input_out_of_range";
                return false;
            }

            // Only JSON literals count, so "true" or 1 gives malformed_payload.
            if (jumpPressedElement.ValueKind is not JsonValueKind.True and not JsonValueKind.False ||
                jumpHeldElement.ValueKind is not JsonValueKind.True and not JsonValueKind.False ||
                dropPressedElement.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            {
                return false;
            }

            // An absent dodge means 0.
            int dodge = 0;
            if (hasDodge)
            {
                if (protocolVersion.Minor < DodgeProtocolMinor)
                {
                    rejectionCode = "input_field_unsupported";
                    return false;
                }

                // Only the integers -1, 0 and 1 pass; 2 or 0.5 give input_out_of_range.
                if (dodgeElement.ValueKind != JsonValueKind.Number ||
                    !dodgeElement.TryGetInt32(out dodge) ||
                    dodge is < -1 or > 1)
                {
                    rejectionCode = "input_out_of_range";
                    return false;
                }
            }

            command = new InputCommand(
                protocolVersion,
                sequence,
                axis,
                jumpPressedElement.GetBoolean(),
                jumpHeldElement.GetBoolean(),
                dropPressedElement.GetBoolean(),
                dodge);
            rejectionCode = string.Empty;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            // Any ArgumentException raised while decoding is reported as a version problem.
            rejectionCode = "protocol_unsupported";
            return false;
        }
    }

    /// <summary>
    /// Requires an object with exactly the unique keys major and minor, both Int32; anything else
    /// returns false.
    /// </summary>
    private static bool TryReadProtocolVersion(
        JsonElement element,
        out ProtocolVersion version)
    {
        version = null!;
        if (element.ValueKind is not JsonValueKind.Object ||
            ReadUniqueObject(element) is not { } fields ||
            fields.Count != VersionFields.Count ||
            fields.Keys.Any(field => !VersionFields.Contains(field)) ||
            !fields.TryGetValue("major", out JsonElement majorElement) ||
            majorElement.ValueKind is not JsonValueKind.Number ||
            !majorElement.TryGetInt32(out int major) ||
            !fields.TryGetValue("minor", out JsonElement minorElement) ||
            minorElement.ValueKind is not JsonValueKind.Number ||
            !minorElement.TryGetInt32(out int minor))
        {
            return false;
        }

        try
        {
            // An ArgumentOutOfRangeException from the constructor becomes false instead of
            // escaping.
            version = new ProtocolVersion(major, minor);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// Names are compared case-sensitively, so "Sequence" is distinct from "sequence" and later
    /// fails as unsupported.
    /// </summary>
    private static Dictionary<string, JsonElement>? ReadUniqueObject(JsonElement element)
    {
        Dictionary<string, JsonElement> fields = new(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (!fields.TryAdd(property.Name, property.Value))
            {
                return null;
            }
        }

        return fields;
    }
}
