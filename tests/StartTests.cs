// Start: the plug-in loads after Jotunn and Backpacks, binds its settings, installs the satchel, patches and registers.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BELROLIA.RootboundWitch;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class StartTests
{
    /// <summary>
    /// The shared fixture is injected by xUnit, and the "Game" collection keeps these tests from
    /// running in parallel with other classes in that collection, since they all read the same
    /// running game.
    /// </summary>
    private readonly GameFixture _game;
    public StartTests(GameFixture game) => _game = game;

    [Fact]
    public void StartLoadsPatchesAndRegistersTheMod()
    {
        // The PluginInfos indexer throws if the GUID was never loaded, so a plug-in that never
        // started fails here rather than at the null check below.
        var info = Chainloader.PluginInfos[RootboundWitchPlugin.PluginGuid];
        Assert.NotNull(info.Instance);
        Assert.NotNull(info.Instance.GetComponent<RootboundRuntime>());

        var config = File.ReadAllText(Path.Combine(Paths.ConfigPath, RootboundWitchPlugin.PluginGuid + ".cfg"));
        // Every bound entry must appear as "key = " in the saved .cfg, so a setting that is bound
        // but never written to disk fails the test.
        foreach (var entry in info.Instance.Config)
            Assert.Contains(entry.Key.Key + " = ", config);
        Assert.Contains("Charred Root empty meteor eitr = 65", config);
        Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "Backpacks.RootboundWitch.generated.yml")));

        // Collects each type carrying [HarmonyPatch] on the class itself (inherit is false); the
        // next query gathers the declaring types of every prefix, postfix and finalizer owned by
        // the plug-in's Harmony id, and Except leaves any patch class that was never applied.
        var patchClasses = typeof(RootboundWitchPlugin).Assembly.GetTypes()
            .Where(t => t.IsDefined(typeof(HarmonyPatch), false)).ToHashSet();
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Finalizers))
            .Where(p => p.owner == RootboundWitchPlugin.PluginGuid).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        Assert.Empty(patchClasses.Except(applied));

        foreach (var name in new[] { "RootboundMask", "RootboundCrook", "FrostedRoot", "MycelialCrook", "RootboundGaldrCharter", "RootboundSatchel" })
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(name));
        Assert.Contains("[Info   :Rootbound Witch] Rootbound Witch content registered.", Engine.Log);
    }

    [Fact]
    public void WithoutBackpacksThePluginDoesNotStartAndSaysWhy()
    {
        // Runs the assembly that contains GameStart as a separate dotnet process with
        // --without-backpacks, so the chainloader's missing-dependency path happens in a fresh
        // game instead of the shared one.
        var example = typeof(GameStart).Assembly.Location;
        var run = Process.Start(new ProcessStartInfo("dotnet", $"\"{example}\" --without-backpacks")
            { RedirectStandardOutput = true, UseShellExecute = false });
        // Reading all of stdout before WaitForExit keeps the child from blocking on a full pipe
        // buffer.
        var output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        Assert.Contains("Could not load [Rootbound Witch 1.3.0] because it has missing dependencies: org.bepinex.plugins.backpacks", output);
        Assert.DoesNotContain("Rootbound Witch content registered", output);
    }
}
