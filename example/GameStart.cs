// The host's part of the start, shared by example/ and tests/: the stand-in BepInEx chainloader loads
// Jotunn, Backpacks and Rootbound Witch, the stand-in game boots its world and spawns the local player.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class GameStart
{
    public static readonly Type[] Plugins =
        { typeof(Jotunn.Main), typeof(Backpacks.BackpacksPlugin), typeof(BELROLIA.RootboundWitch.RootboundWitchPlugin) };

    public static Player Start(string gameRoot, bool withBackpacks = true)
    {
        Directory.CreateDirectory(gameRoot);
        Paths.SetGameRoot(gameRoot);
        Chainloader.LoadPlugins(Plugins.Where(type => withBackpacks || type != typeof(Backpacks.BackpacksPlugin)).ToArray());
        World.Boot();
        var player = World.SpawnPlayer(Vector3.zero);
        Engine.Run(1f);
        return player;
    }
}
