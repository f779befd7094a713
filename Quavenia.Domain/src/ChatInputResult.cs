namespace Quavenia.Domain;

/// <summary>Parsed IC input.</summary>
public sealed record ChatInputResult(ChatInputKind Kind, string Channel = "", string? Text = null,
    string? Target = null, string? Emote = null, string? Command = null,
    string? Error = null);
