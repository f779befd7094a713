using Quavenia.Client;

namespace Quavenia.Tests.Client;

public sealed class C5_CharacterRigTests
{
    [Fact]
    public void C5_ShippedAnimations_ParseWithJustTheClipsTheRigRequires()
    {
        // Parse rejects the file unless it holds every clip the clocks and painter play by name.
        var data = CharacterAnimationData.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "animations.json")));
        Assert.Equal(13, data.ByName.Count);
    }
}
