/*
 * Social command and state records check every field in constructors that System.Text.Json calls
 * through JsonConstructor, so a bad payload throws ArgumentException during deserialization
 * instead of yielding an object. Both check the version first with ChatProtocol.Require.
 * SocialFriendMessage has no checks of its own; its fields are checked only when it sits inside a
 * SocialStateMessage.
 */
using System.Text.Json.Serialization;
using Quavenia.Domain;

namespace Quavenia.Protocol;
public sealed record SocialCommandRequest
{
    [JsonConstructor]
    public SocialCommandRequest(ProtocolVersion protocolVersion, string command, string target)
    {
        ChatProtocol.Require(protocolVersion);
        if (!ChatProtocol.Commands.Contains(command)
            || target is null || target.Length is < 1 or > 64)
        {
            throw new ArgumentException("Social command fields are invalid.");
        }

        ProtocolVersion = protocolVersion;
        Command = command;
        Target = target;
    }
    public ProtocolVersion  ProtocolVersion { get; }
    public string Command { get; }
    public string Target { get; }
}

public sealed record SocialFriendMessage(string Name, string State, bool Online);
public sealed record SocialStateMessage
{
    [JsonConstructor]
    public SocialStateMessage(
        ProtocolVersion protocolVersion,
        IReadOnlyList<SocialFriendMessage> friends,
        IReadOnlyList<string> blocked,
        string notice)
    {
        ChatProtocol.Require(protocolVersion);
        // A null notice passes, since both notice tests then come out false; a non-null one allows
        // at most 40 lowercase letters, digits or underscores, and a null entry in friends throws
        // NullReferenceException from f.Name instead of ArgumentException.
        if (friends is null || blocked is null || friends.Count > 200
            || blocked.Count > 200 || friends.Any(f =>
                !ChatRules.IsPlainName(f.Name) || f.State is not ("friend" or "incoming" or "outgoing"))
            || blocked.Any(b => !ChatRules.IsPlainName(b))
            || notice?.Length > 40
            || (notice ?? "").Any(c => c is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '_')))
        {
            throw new ArgumentException("Social state fields are invalid.");
        }

        ProtocolVersion = protocolVersion;
        Friends = friends;
        Blocked = blocked;
        Notice = notice;
    }
    public ProtocolVersion  ProtocolVersion { get; }
    public IReadOnlyList<SocialFriendMessage> Friends { get; }
    public IReadOnlyList<string> Blocked { get; }
    public string Notice { get; }
}
