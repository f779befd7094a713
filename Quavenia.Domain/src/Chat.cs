using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Quavenia.Domain;

/// <summary>Pure chat rules: channels and emotes, cleaned text, body limits and display names.</summary>
public static class ChatRules
{
    public const int MaximumLength = 200;

    public const int MaximumNameLength = 24;

    public const int MaximumFriends = 100;

    public const int MaximumBlocks = 200;
    public const string Say = "say", Party = "party", Whisper = "whisper";

    public static readonly IReadOnlyList<string> Channels = new[] { Say, Party, Whisper };

    public static readonly IReadOnlyDictionary<string, string> Emotes = new Dictionary<string, string>
    {
        ["wave"] = "waves",
        ["cheer"] = "cheers",
        ["bow"] = "bows",
        ["laugh"] = "laughs",
        ["point"] = "points ahead",
        ["thanks"] = "gives thanks",
        ["dance"] = "dances",
    };

    /// <summary>Collapses runs of whitespace, control, zero-width, direction-mark and line/paragraph separator
    /// characters into single spaces, skips a surrogate half of the same kind as the one before it, trims, and
    /// returns null when nothing remains or the body is over-long.</summary>
    public static string? Clean(string? text)
    {
        if (text is null) return null;
        var builder = new StringBuilder(text.Length);
        // Starting true means leading separators never produce a space, and a run of separators
        // produces only one.
        var lastWasSpace = true;
        foreach (var ch in text)
        {
            if (char.IsControl(ch) || char.IsWhiteSpace(ch) ||
                ch is '\u200B' or '\u200E' or '\u200F' or '\u2028' or '\u2029' or '\u202E')
            {
                if (!lastWasSpace) builder.Append(' ');
                lastWasSpace = true;
                continue;
            }
            // A like-half surrogate pair back-to-back cannot form valid text: skip the second half. Mixed-half
            // pairs — including a legitimate emoji's high surrogate followed by its low surrogate — still append
            // normally.
            if (char.IsSurrogate(ch) && builder.Length > 0
                                     && char.IsHighSurrogate(builder[builder.Length - 1]) == char.IsHighSurrogate(ch))
            {
                continue;
            }
            builder.Append(ch);
            lastWasSpace = false;
        }
        var cleaned = builder.ToString().Trim();
        // The limit is checked after trimming and counts UTF-16 units, so an emoji uses two of the
        // 200.
        return cleaned.Length is > MaximumLength or 0 ? null : cleaned;
    }

    /// <summary>Display name for a broadcast line: "Player " plus the account id when it is a plain name of at
    /// most 16 characters, otherwise "Player " plus the first six hex digits of the character id.</summary>
    public static string DisplayName(string? accountId, Guid characterId)
    {
        // This caps the name at 16 characters, tighter than the 24 that IsPlainName allows. "N"
        // formats the id as 32 hex digits with no hyphens.
        return accountId is { Length: >= 1 and <= 16 } id && IsPlainName(id)
            ? $"Player {accountId}"
            : $"Player {characterId.ToString("N")[..6]}";
    }

    /// <summary>A name of 1 to MaximumNameLength characters that Clean leaves unchanged.</summary>
    public static bool IsPlainName(string? name)
    {
        // Clean returns null for empty or over-long text, which never equals the name. Names with
        // edge spaces, doubled spaces or tabs also fail, because Clean changes them.
        return name is { Length: >= 1 and <= MaximumNameLength } && Clean(name) == name;
    }
}

/// <summary>Per-character token bucket for chat sends: regeneration over time, cost-1 per send, checked against the
/// clock value passed by each caller (no DateTimeOffset.UtcNow here).</summary>
public sealed class ChatRateLimiter(int capacity = 5, int refillMilliseconds = 2000)
{
    private readonly Dictionary<Guid, (double Tokens, long At)> _buckets = [];

    /// <summary>Consumes one token for the given instant in milliseconds; false when the bucket holds less than
    /// one token after regeneration since the last take.</summary>
    public bool TryTake(Guid character, long nowMilliseconds)
    {
        // A character with no bucket yet starts full, so its first burst allows capacity sends.
        var (tokens, at) = _buckets.TryGetValue(character, out var bucket) ? bucket : (capacity, nowMilliseconds);
        // Math.Max ignores a clock that goes backwards. For example, with the 2000 ms default, a
        // 3000 ms gap adds 1.5 tokens, and the total is capped at capacity.
        tokens = Math.Min(capacity, tokens + Math.Max(0, nowMilliseconds - at) / (double)refillMilliseconds);
        // A refusal still stores the regenerated fraction and the current time, so partial refill
        // carries over to the next try without being counted twice.
        if (tokens < 1) { _buckets[character] = (tokens, nowMilliseconds); return false; }
        _buckets[character] = (tokens - 1, nowMilliseconds);
        return true;
    }

    /// <summary>Drops the character's bucket.</summary>
    public void Forget(Guid character) => _buckets.Remove(character);
}

/// <summary>Pure chat routing helpers: recipient selection with the block filter, sender dedup, and emote
/// formatting.</summary>
public static class ChatRouting
{
    /// <summary>Recipients for one chat line: the given candidate ids de-duplicated, with the sender and empty ids
    /// dropped, minus anyone for whom blockedEitherWay(sender, candidate) is true.</summary>
    public static IReadOnlyList<Guid> Recipients(
        Guid sender, IEnumerable<Guid> candidates, Func<Guid, Guid, bool> blockedEitherWay)
    {
        // Filtering happens before Distinct, so blockedEitherWay runs once for each distinct
        // candidate. The order of first appearance is kept.
        return candidates.Where(c => c != sender && c != Guid.Empty).Distinct()
            .Where(c => !blockedEitherWay(sender, c)).ToArray();
    }

    /// <summary>The emote's text line, or a blank when the emote is unknown.</summary>
    public static string EmoteLine(string name, string emote)
    {
        // Emote lookup is case-sensitive. An unknown emote gives an empty string, not null.
        return ChatRules.Emotes.TryGetValue(emote, out var text) ? $"{name} {text}." : "";
    }
}
