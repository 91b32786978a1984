using System;
using System.IO;
using EmeraudeAdmin;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EmeraudeAdmin.Tests;

/// <summary>
/// The plugin loaded once in this process, as the mod loader does, then a listen host whose player is Alice.
/// Its settings file asks for French and for a position every 5 seconds.
/// </summary>
public sealed class HostInProcess
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "ea-inproc-" + Guid.NewGuid().ToString("N"));
    public readonly StringWriter Output = new();

    public HostInProcess()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", "emeraude.admin.cfg"), "[General]\nLanguage = French\n\n[Journal]\nPositionEverySeconds = 5\n");
        Directory.SetCurrentDirectory(Dir);
        Environment.SetEnvironmentVariable("GAME_PORT", Players.FreePort().ToString());
        System.Console.SetOut(Output);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Assert.True(global::Game.StartMode(new[] { "host", "Alice" }));
    }

    public string Journal(string file) => File.ReadAllText(Path.Combine(Dir, "BepInEx", "config", "journal", file));
}

[CollectionDefinition("in process")]
public class InProcessCollection : ICollectionFixture<HostInProcess> { }
