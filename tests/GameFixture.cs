// Starts the game once per test run exactly as example/ does (GameStart), and gives the tests a few shared helpers.
using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class GameFixture
{
    public Player Player { get; }

    public GameFixture()
    {
        Engine.Echo = false;
        var root = Path.Combine(Path.GetTempPath(), "rootbound-witch-tests-" + Guid.NewGuid().ToString("N"));
        Player = GameStart.Start(root);
    }
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }
