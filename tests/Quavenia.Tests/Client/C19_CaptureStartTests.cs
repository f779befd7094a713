/*
 * Checks that the art capture flag and the character verify flag each set only their own switch.
 * The game capture flag sets neither.
 */
using Quavenia.Client;

namespace Quavenia.Tests.Client;

public sealed class C19_CaptureStartTests
{
    [Theory]
    [InlineData("--art-capture", true, false)]
    [InlineData("--character-verify", false, true)]
    [InlineData("--capture-character-game", false, false)]
    public void C19_FlagsStartTheArtSceneOrTheCharacterStudio(string flag, bool art, bool character)
    {
        var settings = ClientSettings.Parse([flag], _ => null);
        Assert.Equal((art, character), (settings.ArtCapture, settings.CharacterVerify));
    }
}
