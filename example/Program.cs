// The start: boots the stand-in game with the mod loaded, runs a few seconds of frames and prints the log.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

var root = Path.Combine(Path.GetTempPath(), "rootbound-witch-example");
if (Directory.Exists(root)) Directory.Delete(root, true);
// --without-backpacks leaves the Backpacks plug-in out, to show that Rootbound Witch then does not start.
var player = GameStart.Start(root, !args.Contains("--without-backpacks"));
Engine.Run(2f);
Console.WriteLine($"Local player {player.GetPlayerName()} at {player.transform.position}; frames run: {Time.frameCount}; exceptions: {Engine.Exceptions.Count}.");
Console.WriteLine("Config file: " + Path.Combine(BepInEx.Paths.ConfigPath, "belrolia.valheim.rootboundwitch.cfg"));
