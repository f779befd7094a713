/*
 * Converts protocol values to and from JSON with one shared option set. Every read first checks
 * the text's UTF-8 byte count against a caller-chosen limit, then parses with a depth cap of 16.
 * Envelopes are a thin wrapper over the same calls with a slightly larger limit.
 */
using System;
using System.Text;
using System.Text.Json;

namespace Quavenia.Protocol
{
    public static class ProtocolCodec
    {
        public const int MaximumPayloadBytes = 64 * 1024;
        public const int MaximumHandshakeBytes = 1024;
        public const int MaximumSessionReadyBytes = 4096;
        // Web defaults with case-sensitive property names: the protocol has
        // exactly one wire casing, so an unexpected document is a protocol error
        // rather than something guessed into shape.
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = false,
            MaxDepth = 16
        };

        public static string Serialize<T>(T value)
        {
            return JsonSerializer.Serialize(value, JsonOptions);
        }

        public static T Deserialize<T>(string json, int maximumBytes = MaximumPayloadBytes)
        {
            ArgumentNullException.ThrowIfNull(json);
            // This counts UTF-8 bytes, not characters. For example, 40,000 two-byte characters
            // make 80,000 bytes, which exceeds the default 65,536 and is rejected before any
            // parsing.
            if (Encoding.UTF8.GetByteCount(json) > maximumBytes)
                throw new JsonException("Payload exceeds the configured size limit.");
            // A JSON literal null would deserialize to null, so it is turned into an error and
            // callers always receive a non-null value.
            return JsonSerializer.Deserialize<T>(json, JsonOptions)
                ?? throw new JsonException("Payload cannot be null.");
        }

        public static string SerializeEnvelope(MessageEnvelope envelope) => Serialize(envelope);

        public static MessageEnvelope DeserializeEnvelope(string json)
        {
            // This allows 65,536 + 2,048 = 67,584 bytes, which is 2,048 more than a bare payload
            // may use.
            return Deserialize<MessageEnvelope>(json,
                MaximumPayloadBytes + 2048);
        }
    }
}
