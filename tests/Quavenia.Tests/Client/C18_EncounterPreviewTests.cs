/*
 * Checks that the encounter preview flag takes its directory from after the equals sign with
 * spaces kept. When the flag appears more than once, the last one wins, whatever flags come
 * between.
 */
using Quavenia.Client;

namespace Quavenia.Tests.Client;

public sealed class C18_EncounterPreviewTests
{
    [Theory]
    [InlineData(new string[0], null)]
    [InlineData(new[] { "--encounter-preview=shots/a b" }, "shots/a b")]
    [InlineData(new[] { "--encounter-preview=old", "--art", "--encounter-preview=new" }, "new")]
    public void C18_PreviewFlagNamesTheShotDirectory(string[] args, string? directory) =>
        Assert.Equal(directory, ClientSettings.Parse(args, _ => null).PreviewDirectory);
}
