using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Xunit;

// The plug-ins are loaded once per process and patch process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
    [Fact]
    public void BothPluginsLoadAndPatchEveryTarget()
    {
        Host.LoadPlugins();
        // Only the lines of loading: other tests may run first in the same process.
        var lines = ManualLogSource.Lines.TakeWhile(l => !l.Contains("Rewired runtime player profiles ready")).ToList();

        Assert.True(Chainloader.PluginInfos.ContainsKey("com.cotlmp.multiplayerexpansion"));
        Assert.True(Chainloader.PluginInfos.ContainsKey("com.cotlmp.enemyspawnscaling"));
        Assert.Contains(lines, l => l.EndsWith("All patches applied. MAX_PLAYERS = 8"));
        Assert.Contains(lines, l => l.Contains("[MP][CustomSpine] Optional") && l.Contains("integration inactive"));
        // Only the two compiler-named <DoCancel> lambdas may be missing.
        Assert.DoesNotContain(lines, l => (l.Contains("not found") || l.Contains("Exception")) && !l.Contains("DoCancel cleanup callback"));
        Assert.Equal(7, lines.Count(l => l.Contains("[SpawnScale] Patched:")));
        Assert.Contains(lines, l => l.Contains("[SpawnScale] Ready v0.7.0-8P"));
        Assert.True(File.Exists(Path.Combine(Chainloader.ConfigFolder, "com.cotlmp.enemyspawnscaling.cfg")));
    }
}
