// The start: boots the stand-in game with the mod loaded, runs a few seconds of frames and prints the log.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

var root = Path.Combine(Path.GetTempPath(), "rootbound-witch-example");
if (Directory.Exists(root)) Directory.Delete(root, true);
// --without-backpacks leaves the Backpacks plug-in out, to show that Rootbound Witch then does not start.
var player = GameStart.Start(root, !args.Contains("--without-backpacks"));
Engine.Run(2f);
const string guid = BELROLIA.RootboundWitch.RootboundWitchPlugin.PluginGuid;
if (Chainloader.PluginInfos.TryGetValue(guid, out var mod))
{
    var config = Path.Combine(BepInEx.Paths.ConfigPath, guid + ".cfg");
    Console.WriteLine($"Config file {config}: {File.ReadLines(config).Count(line => line.Contains(" = "))} settings.");
    Console.WriteLine($"Harmony patches applied by {guid}: {Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(guid))} methods.");
    Console.WriteLine($"RootboundRuntime updating: {mod.Instance.GetComponents<MonoBehaviour>().Any(b => b.GetType().Name == "RootboundRuntime" && b.isActiveAndEnabled)}.");
}
Console.WriteLine($"Local player {player.GetPlayerName()} at {player.transform.position}; frames run: {Time.frameCount}; exceptions: {Engine.Exceptions.Count}.");
