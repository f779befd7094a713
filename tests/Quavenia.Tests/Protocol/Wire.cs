using Quavenia.Protocol;

namespace Quavenia.Tests.Protocol;

/// <summary>The current protocol version and a trip through the wire codec, as both ends make it.</summary>
internal static class Wire
{
    public static ProtocolVersion V => HandshakeProtocol.CurrentVersion;

    public static T Trip<T>(T message) => ProtocolCodec.Deserialize<T>(ProtocolCodec.Serialize(message));
}
