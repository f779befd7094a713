/*
 * Checks how client settings turn on the combat smoke run from the environment: a sync directory
 * starts it, and the role is taken as given. When only the directory is set, the role defaults to
 * a.
 */
using Quavenia.Client;

namespace Quavenia.Tests.Client;

public sealed class C17_CombatSmokeTests
{
    [Fact]
    public void C17_SyncDirectoryStartsTheSmokeRun_InTheRoleBesideIt()
    {
        // With no sync directory the smoke run stays off.
        var none = ClientSettings.Parse([], _ => null);
        Assert.Null(none.CombatSyncDirectory);
        var run = ClientSettings.Parse([], name => name switch
        {
            "QUAVENIA_COMBAT_SYNC_DIR" => "sync",
            "QUAVENIA_COMBAT_ROLE" => "b2",
            _ => null,
        });
        Assert.Equal(("sync", "b2"), (run.CombatSyncDirectory, run.CombatRole));
        Assert.Equal("a", ClientSettings.Parse([], name => name == "QUAVENIA_COMBAT_SYNC_DIR" ? "sync" : null).CombatRole);
    }
}
