/*
 * Checks loading and unloading of the plug-in. Reload quits the running instance and writes the
 * given config under the plug-in GUID. It then loads the plug-in again through Chainloader and
 * returns the rewritten file, which the tests scan for migrated settings.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PresentMimic.Tests;

public class PluginTests
{
    static string Reload(string config)
    {
        World.Start();
        Application.Quit();
        Engine.Step();
        var path = Path.Combine(World.ConfigFolder, PluginInfo.PLUGIN_GUID + ".cfg");
        File.WriteAllText(path, config);
        Chainloader.LoadPlugin<Plugin>();
        Engine.Step();
        return File.ReadAllText(path);
    }

    [Fact]
    public void LoadingMigratesSettingsBuildsAssetsAndKeepsTheRuntimeAlive()
    {
        // From revision 0, a ChaseSpeed of 3.2 becomes 12 and an AttackDamage of 12 becomes 40.
        // The revision becomes 4 and the missing keys are written.
        var file = Reload("[Host]\nSettingsRevision = 0\nChaseSpeed = 3.2\nAttackDamage = 12\n");

        foreach (var key in new[] { "EnableVisualPreview", "RevealedBoxScale", "RevealSeconds", "Enabled", "SpawnChance", "Health" })
            Assert.Contains(key + " = ", file);
        Assert.Contains("AttackDamage = 40", file);
        Assert.Contains("ChaseSpeed = 12", file);
        Assert.Contains("SettingsRevision = 4", file);
        Assert.Contains(MimicAssets.Definition, StartOfRound.Instance.allItemsList.itemsList);
        Assert.NotNull(MimicAssets.Prefab.GetComponent<MimicGift>());
        Assert.True(MimicAssets.OpenedPrefab.GetComponent<MimicGift>().RevealOnSpawn);
        Assert.All(new[] { MimicAssets.Creak, MimicAssets.Reveal, MimicAssets.Growl, MimicAssets.Bite, MimicAssets.Footstep }, clip => Assert.True(clip.samples > 0));
        Assert.True(World.Logged("Present Mimic 0.4.0 loaded"));

        // Destroying the runtime object removes the service, and creating a StartOfRound brings
        // back exactly one. Quitting removes the service along with every Harmony patch.
        var runtime = Object.FindObjectsOfType<MimicService>().Single().gameObject;
        Assert.NotNull(runtime.GetComponent<PresentMimicPreview>());
        Object.Destroy(runtime);
        Engine.Step();
        Assert.Empty(Object.FindObjectsOfType<MimicService>());
        new GameObject("Next round").AddComponent<StartOfRound>();
        Assert.Single(Object.FindObjectsOfType<MimicService>());

        Application.Quit();
        Engine.Step();
        Assert.Empty(Object.FindObjectsOfType<MimicService>());
        Assert.False(Harmony.HasAnyPatches(PluginInfo.PLUGIN_GUID));
    }

    [Fact]
    public void MigrationKeepsAnotherCustomSpeedAndRunsOnce()
    {
        // At revision 0 a ChaseSpeed of 5 is kept. At revision 4 even 3.2 and 12 survive, so the
        // migration does not run again.
        Reload("[Host]\nSettingsRevision = 0\nChaseSpeed = 5\n");
        Assert.Equal(5f, Plugin.ChaseSpeed.Value);
        var file = Reload("[Host]\nSettingsRevision = 4\nChaseSpeed = 3.2\nAttackDamage = 12\n");
        Assert.Contains("ChaseSpeed = 3.2", file);
        Assert.Contains("AttackDamage = 12", file);
    }
}
