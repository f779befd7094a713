/*
 * Holds the chat payload byte limit, the recognised command words and the protocol version check
 * for chat.
 */
namespace Quavenia.Protocol;

public static class ChatProtocol
{
    public const int MaximumBytes = 4_096;
    public static readonly IReadOnlyList<string> Commands = ["friend", "accept", "remove", "block", "unblock"];
    public static void Require(ProtocolVersion version)
    {
        // A null version, a different major version or a minor version below 25 is rejected.
        if (version is null || version.Major != HandshakeProtocol.CurrentVersion.Major || version.Minor < 25) throw new ArgumentException("Chat messages require protocol 1.25 or later.");
    }
}
