/*
 * Checks the protocol codec. An input command travels inside a serialized envelope and decodes
 * back equal, and each malformed input payload yields its own rejection code. Generic
 * deserialization refuses oversized text, JSON null and envelope type names outside the expected
 * form.
 */
using System.Text.Json;
using Quavenia.Protocol;

namespace Quavenia.Tests.Protocol;

public class CodecTests
{
    [Fact]
    public void P1_InputCommandTravelsInAnEnvelopeAndDecodesStrictly()
    {
        var command = new InputCommand(Wire.V, 7, -0.5, true, jumpHeld: true, dodgeDirection: 1);
        var envelope = new MessageEnvelope(Wire.V, "input_command", Guid.NewGuid(), 3, 40, InputCommandCodec.Serialize(command));

        var received = ProtocolCodec.DeserializeEnvelope(ProtocolCodec.SerializeEnvelope(envelope));

        // A successful decode reports an empty code, not null.
        Assert.True(InputCommandCodec.TryDeserialize(received.Payload, out var decoded, out var code));
        Assert.Equal((command, ""), (decoded, code));
    }

    /// <summary>
    /// Rows expect malformed_payload for no payload, a repeated key, missing fields or a number
    /// where a bool belongs; input_field_unsupported for an unknown field, or for dodgeDirection at
    /// minor 11 though minor 27 takes it; protocol_unsupported for minor 1; sequence_invalid for
    /// sequence 0; and input_out_of_range for axis 1.5 or dodge direction 2.
    /// </summary>
    [Theory]
    [InlineData(null, "", "malformed_payload")]
    [InlineData(27, "\"sequence\":1,\"sequence\":2", "malformed_payload")]
    [InlineData(27, "\"sequence\":1", "malformed_payload")]
    [InlineData(27, "\"sequence\":1,\"horizontalAxis\":0,\"jumpPressed\":1,\"jumpHeld\":false,\"dropPressed\":false", "malformed_payload")]
    [InlineData(27, "\"sequence\":1,\"horizontalAxis\":0,\"jumpPressed\":true,\"jumpHeld\":false,\"dropPressed\":false,\"fly\":true", "input_field_unsupported")]
    [InlineData(1, "\"sequence\":1,\"horizontalAxis\":0,\"jumpPressed\":true,\"jumpHeld\":false,\"dropPressed\":false", "protocol_unsupported")]
    [InlineData(27, "\"sequence\":0,\"horizontalAxis\":0,\"jumpPressed\":true,\"jumpHeld\":false,\"dropPressed\":false", "sequence_invalid")]
    [InlineData(27, "\"sequence\":1,\"horizontalAxis\":1.5,\"jumpPressed\":true,\"jumpHeld\":false,\"dropPressed\":false", "input_out_of_range")]
    [InlineData(11, "\"sequence\":1,\"horizontalAxis\":0,\"jumpPressed\":true,\"jumpHeld\":false,\"dropPressed\":false,\"dodgeDirection\":1", "input_field_unsupported")]
    [InlineData(27, "\"sequence\":1,\"horizontalAxis\":0,\"jumpPressed\":true,\"jumpHeld\":false,\"dropPressed\":false,\"dodgeDirection\":2", "input_out_of_range")]
    [InlineData(27, "\"sequence\":1,\"horizontalAxis\":0,\"jumpPressed\":true,\"jumpHeld\":false,\"dropPressed\":false,\"pad\":\"PAD\"", "payload_too_large")]
    public void P1_InputCodecNamesEachRejection(int? minor, string fields, string expected)
    {
        // A null minor stands for a null payload; otherwise the fields are wrapped in an object
        // after a protocolVersion of major 1 and the given minor, and PAD grows into 200 x's to
        // push the payload over its size limit.
        var json = minor is null ? null
            : $"{{\"protocolVersion\":{{\"major\":1,\"minor\":{minor}}},{fields}}}".Replace("PAD", new string('x', 200));

        Assert.False(InputCommandCodec.TryDeserialize(json, out var command, out var code));
        // A refused decode leaves the command null as well as naming the code.
        Assert.Equal((null, expected), (command, code));
    }

    [Fact]
    public void P1_CodecRefusesOversizedNullAndMisnamedEnvelopes()
    {
        // The text is valid JSON but 24 characters long, over the limit of 20 given, so the size
        // alone raises the JsonException.
        Assert.Throws<JsonException>(() => ProtocolCodec.Deserialize<ProtocolVersion>("{\"major\":1,\"minor\":2}   ", 20));
        Assert.Throws<JsonException>(() => ProtocolCodec.Deserialize<ProtocolVersion>("null"));
        var envelope = ProtocolCodec.SerializeEnvelope(new MessageEnvelope(Wire.V, "chat_line", Guid.NewGuid(), 0, null, "{}"));
        // Rewriting the type name as Chat-Line makes envelope decoding throw ArgumentException.
        Assert.Throws<ArgumentException>(() => ProtocolCodec.DeserializeEnvelope(envelope.Replace("chat_line", "Chat-Line")));
    }
}
