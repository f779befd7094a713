/*
 * Checks ChatInput.Parse against a table of typed lines, comparing kind, channel, target and
 * social command as one tuple so a mismatch shows all four fields together.
 */
using Quavenia.Domain;

namespace Quavenia.Tests.Domain;

public class ChatTests
{
    /// <summary>
    /// A quoted whisper name keeps its space, an underscore in a social target reads as a space,
    /// and a whisper without a message or an unknown command is an Error.
    /// </summary>
    [Theory]
    [InlineData("hello", ChatInputKind.Send, "say", null, null)]
    [InlineData("/P  hi all", ChatInputKind.Send, "party", null, null)]
    [InlineData("/w \"Player 12\" hello", ChatInputKind.Send, "whisper", "Player 12", null)]
    [InlineData("/unfriend Player_12", ChatInputKind.Social, "", "Player 12", "remove")]
    [InlineData("/block Bob", ChatInputKind.Social, "", "Bob", "block")]
    [InlineData("/w Bob", ChatInputKind.Error, "", null, null)]
    [InlineData("   ", ChatInputKind.Nothing, "", null, null)]
    [InlineData("/dance", ChatInputKind.Error, "", null, null)]
    public void D17_ChatInputParsesChannelsWhispersAndSocialCommands(string typed, ChatInputKind kind, string channel, string? target, string? command)
    {
        var result = ChatInput.Parse(typed);
        Assert.Equal((kind, channel, target, command), (result.Kind, result.Channel, result.Target, result.Command));
    }
}
