using Quavenia.Domain;

namespace Quavenia.Tests.Client;

public sealed class C12_ChatTests
{
    // ChatBox shows an Error's text in its log, hands nothing on for Nothing, and hands every other result to Hooks.Submit.
    [Theory]
    [InlineData("/s   ", ChatInputKind.Nothing, false)]
    [InlineData("/p", ChatInputKind.Error, false)]
    [InlineData("/e nope", ChatInputKind.Error, false)]
    [InlineData("/E Wave", ChatInputKind.Emote, true)]
    [InlineData("/friend \"Player 12\" now", ChatInputKind.Social, true)]
    public void C12_ChatInput_AsChatBoxHandsItOn(string typed, ChatInputKind kind, bool handedOn)
    {
        var result = ChatInput.Parse(typed);
        Assert.Equal((kind, handedOn), (result.Kind, result.Kind is not (ChatInputKind.Error or ChatInputKind.Nothing)));
        Assert.Equal(kind == ChatInputKind.Error, !string.IsNullOrEmpty(result.Error));
        if (kind == ChatInputKind.Emote) Assert.Equal("wave", result.Emote);
    }
}
