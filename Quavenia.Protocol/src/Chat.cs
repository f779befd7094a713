/*
 * Two chat payload records check every field in their JSON constructors, so an instance either
 * meets the chat rules or throws ArgumentException before any property is set. Both first pass the
 * protocol version to ChatProtocol.Require.
 */
#pragma warning disable CA1707

using System.Text.Json;
using System.Text.Json.Serialization;
using Quavenia.Domain;

namespace Quavenia.Protocol;

public sealed record ChatSendRequest
{
    public ProtocolVersion ProtocolVersion { get; }
    public string Channel { get; }
    public string? Text { get; }
    public string? Emote { get; }
    public string? Target { get; }

    [JsonConstructor]
    public ChatSendRequest(ProtocolVersion protocolVersion, string channel, string? text, string? emote, string? target)
    {
        ChatProtocol.Require(protocolVersion);
        // Exactly one of text or emote must be given, text is capped at 400 characters, and an
        // emote must be a known key. A target is required on "whisper" and forbidden elsewhere, so
        // "whisper" with a null target gives true != false and throws.
        if (!ChatRules.Channels.Contains(channel) || text is null == (emote is null) || text is { Length: > 400 } || emote is not null && !ChatRules.Emotes.ContainsKey(emote) || channel == "whisper" != (target is not null) || target is { Length: > 64 })
            throw new ArgumentException("Chat request fields are invalid.");
        ProtocolVersion = protocolVersion;
        Channel = channel;
        Text = text;
        Emote = emote;
        Target = target;
    }
}

public sealed record ChatLineMessage
{
    public ProtocolVersion ProtocolVersion { get; }
    public string Channel { get; }
    public string From { get; }
    public string? To { get; }
    public string Text { get; }
    public bool IsEmote { get; }

    [JsonConstructor]
    public ChatLineMessage(ProtocolVersion protocolVersion, string channel, string from, string? to, string text, bool isEmote)
    {
        ChatProtocol.Require(protocolVersion);
        // Text must already equal ChatRules.Clean(text), so input that Clean would change is
        // rejected, not altered.
        if (!ChatRules.Channels.Contains(channel) || !ChatRules.IsPlainName(from) || to is not null && !ChatRules.IsPlainName(to) || ChatRules.Clean(text) != text)
            throw new ArgumentException("Chat line fields are invalid.");
        ProtocolVersion = protocolVersion;
        Channel = channel;
        From = from;
        To = to;
        Text = text;
        IsEmote = isEmote;
    }
}
