/*
 * Turns one typed chat line into a ChatInputResult. Plain text is sent as say. Text starting with
 * a slash is split into a lower-cased command word and the rest, which is matched to the party,
 * say, emote, whisper or social commands. SplitName takes a player name off the front of the rest
 * for whisper and the social commands, and leaves the remainder as whisper's message. Bad input
 * comes back as an Error result carrying a usage hint.
 */
namespace Quavenia.Domain;

public static class ChatInput
{
    public static ChatInputResult Parse(
        string typed)
    {
        // Null or whitespace-only input becomes empty here, so it yields Nothing instead of a
        // blank message.
        var text = typed?.Trim() ?? "";
        if (text.Length == 0)
            return new ChatInputResult(
                ChatInputKind.Nothing, "");

        if (text[0] is not '/')
            return new ChatInputResult(
                ChatInputKind.Send, "say",
                Text: text);

        // The command word runs from after the slash to the first space, so "/P  hi" gives the
        // word "p" and, after trimming, the rest "hi".
        var space = text.IndexOf(' ');
        var word = (space < 0
            ? text[1..]
            : text[1..space]).ToLowerInvariant();
        var rest = space < 0 ? "" : text[(space + 1)..].Trim();

        switch (word)
        {
            case "p" or "party":
                return rest.Length == 0
                    ? new ChatInputResult(
                        ChatInputKind.Error, "",
                        Error: "Say something to your party: /p hello")
                    : new ChatInputResult(
                        ChatInputKind.Send, "party", Text: rest);
            // A bare /s yields Nothing, while a bare /p yields an error.
            case "s" or "say":
                return rest.Length == 0
                    ? new ChatInputResult(
                        ChatInputKind.Nothing, "")
                    : new ChatInputResult(
                        ChatInputKind.Send, "say", Text: rest);
            case "e" or "emote":
                // The emote is looked up lower-cased, so "/e Wave" looks up "wave".
                return ChatRules.Emotes.ContainsKey(rest.ToLowerInvariant())
                    ? new ChatInputResult(
                        ChatInputKind.Emote, "say",
                        Emote: rest.ToLowerInvariant())
                    : new ChatInputResult(
                        ChatInputKind.Error, "",
                        Error: "Emotes: "
                            + string.Join(", ", ChatRules.Emotes.Keys));
            case "w" or "whisper" or "msg":
                var (name, words) = SplitName(rest);
                return name is not null && words.Length > 0
                    ? new ChatInputResult(
                        ChatInputKind.Send, "whisper",
                        Text: words, Target: name)
                    : new ChatInputResult(
                        ChatInputKind.Error, "",
                        Error: "Whisper like this: /w \"Player 12\" hello");
            // Words after the name are ignored, and unfriend is passed on as the command "remove".
            case "friend" or "accept" or "unfriend"
                    or "block" or "unblock":
                var (who, _) = SplitName(rest);
                return who is null
                    ? new ChatInputResult(
                        ChatInputKind.Error, "",
                        Error: "Who? /" + word + " \"Player 12\"")
                    : new ChatInputResult(
                        ChatInputKind.Social, "",
                        Target: who,
                        Command: word == "unfriend" ? "remove" : word);
        }

        return new ChatInputResult(
            ChatInputKind.Error, "",
            Error: "Unknown command. Try /p, /w, /e, /friend, /accept, "
                + "/unfriend, /block, /unblock.");
    }

    // A name is either quoted — spaces and all — or one word, in
    // which underscores stand for spaces.
    static (string? Name, string Remainder) SplitName(string text)
    {
        if (text.Length == 0) return (null, "");
        if (text[0] is '"')
        {
            var close = text.IndexOf('"', 1);
            // close < 2 rejects both a missing closing quote (-1) and an empty name: for "\"\"
            // hi", close is 1.
            return close < 2
                ? (null, "")
                : (text[1..close], text[(close + 1)..].Trim());
        }
        var space = text.IndexOf(' ');
        // Unquoted, "Player_12 hi" gives the name "Player 12" and the remainder "hi".
        var name = (space < 0 ? text : text[..space]).Replace('_', ' ');
        return (name, space < 0 ? "" : text[(space + 1)..].Trim());
    }
}
