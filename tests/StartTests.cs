// The start: the loader orders the add-ons by dependency, both start in the stand-in game,
// SolvaVik QoL writes and rereads its settings file, and destroying them removes every patch.
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SolvaVik.Tests;

/// <summary>
/// Loads the add-on assemblies through World.Load into a world created without them, then checks
/// load order, startup logs and applied patches. The settings file is checked across two worlds.
/// PatchedMethods is read both while the add-ons run and after the world is disposed, when no patch
/// may remain.
/// </summary>
public class StartTests
{
    private static readonly string SettingsFile = World.SettingsFile;

    /// <summary>
    /// Keeps only methods whose patch info still holds at least one prefix, postfix, transpiler or
    /// finalizer, so a method whose patches were all removed is not listed.
    /// </summary>
    private static string[] PatchedMethods() => Harmony.GetAllPatchedMethods()
        .Where(m => Harmony.GetPatchInfo(m) is Patches p && p.Prefixes.Count + p.Postfixes.Count + p.Transpilers.Count + p.Finalizers.Count > 0)
        .Select(m => m.DeclaringType + "." + m.Name).ToArray();

    [Fact]
    public void GarleNiaWithoutSolvaVikIsSkippedForItsDependency()
    {
        // Created with load: false so the test chooses which assemblies to load.
        using var world = new World(load: false);
        // Loading only the dependent assembly loads nothing, logs an error naming the missing
        // dependency's GUID, and registers no plugin info.
        var loaded = World.Load(typeof(global::GarleNia.Plugin).Assembly);
        Assert.Empty(loaded);
        Assert.Contains(World.Log("Error"), l => l.Contains("com.selmelor.ralrino"));
        Assert.False(Chainloader.PluginInfos.ContainsKey("com.selmelor.garlenia"));
    }

    [Fact]
    public void BothAddOnsStartInDependencyOrderAndLeaveNoPatchBehind()
    {
        using (var world = new World(load: false))
        {
            // The dependent assembly is passed first, yet the loaded list puts its dependency
            // first.
            var loaded = World.Load(typeof(global::GarleNia.Plugin).Assembly, typeof(global::SolvaVik.QoL.Plugin).Assembly);
            Assert.Equal(new[] { "com.selmelor.ralrino", "com.selmelor.garlenia" }, loaded.Select(p => p.Info.Metadata.GUID));
            world.Frames(1f);
            Assert.Contains(World.Log("Info"), l => l.Contains("[RHQOL] 1.0.31 loaded."));
            Assert.Contains(World.Log("Info"), l => l.Contains("Wishbone equip and lingering-effect fixes active."));
            Assert.Contains(World.Log("Info"), l => l.Contains("Fermenter signs active."));
            Assert.Empty(World.Log("Error"));
            Assert.Empty(World.Log("Warning"));
            Assert.Empty(Engine.Errors);
            // The method is looked up by its exact name; it must exist, return bool, and carry a
            // patch while the add-ons run.
            var hammerAction = typeof(Valheim.UI.HammerItemElement).GetMethod("<SetInteraction>b__6_0",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            Assert.Equal(typeof(bool), hammerAction.ReturnType);
            Assert.Contains("Valheim.UI.HammerItemElement.<SetInteraction>b__6_0", PatchedMethods());
            Assert.Contains("Container.Interact", PatchedMethods());
        }
        // Disposing the world must remove every patch the add-ons applied.
        Assert.Empty(PatchedMethods());
    }

    [Fact]
    public void SettingsAreWrittenWithDefaultsAndAnEditIsReadOnTheNextStart()
    {
        // The file is reset so that the first start writes the defaults.
        World.ResetSettings();
        using (new World())
        {
            string text = File.ReadAllText(SettingsFile);
            Assert.Contains("[1 - Auto Repair]", text);
            Assert.Contains("[Backpack]", text);
            Assert.Contains("Enabled = true", text);
        }
        // The file is edited between starts; the second start must read 35 and write it back
        // instead of the default.
        File.WriteAllText(SettingsFile, File.ReadAllText(SettingsFile).Replace("RangeMeters = 20", "RangeMeters = 35"));
        try
        {
            using (new World())
            {
                string reread = File.ReadAllText(SettingsFile);
                Assert.Contains("RangeMeters = 35", reread);
                Assert.DoesNotContain("RangeMeters = 20", reread);
            }
        }
        finally
        {
            // Deleting the file keeps the edited range from reaching other tests.
            File.Delete(SettingsFile);
        }
    }
}
