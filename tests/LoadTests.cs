/*
 * Runs in the host that the "in process" collection shares and checks what the plugin's start-up
 * left behind. The settings file must hold its defaults, and those values must read back. Help
 * text and the load line must be in French. The routed calls must be registered, and each command
 * must have a terminal entry under its English name and, where it has one, its French name.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using Xunit;

namespace EmeraudeAdmin.Tests;

[Collection("in process")]
public class LoadTests(HostInProcess host)
{
    [Fact]
    public void AwakeBindsTheSettingsAppliesThePatchesAndSaysSo()
    {
        string cfg = File.ReadAllText(Path.Combine(host.Dir, "BepInEx", "config", "emeraude.admin.cfg"));
        foreach (string key in new[] { "Language = French", "PositionEverySeconds = 10", "SnapshotEveryMinutes = 5", "KeptSaves = 3" })
            Assert.Contains(key, cfg);
        Assert.Equal(10, Plugin.PositionEverySeconds.Value);
        Assert.StartsWith("Commandes admin :", Commands.Help);
        Assert.Contains("Emeraude Admin 1.5.0 loaded (French)", host.Output.ToString());

        // Game.Start's patch registered the plugin's routed calls, InitTerminal's its commands.
        var routed = Traverse.Create(global::ZRoutedRpc.instance).Field("m_functions").GetValue<Dictionary<string, System.Delegate>>();
        // Only EA_ names are compared, after sorting, so the game's own routed calls and the order
        // of registration do not matter.
        Assert.Equal(new[] { "EA_Admin", "EA_Do", "EA_Give", "EA_Log", "EA_Reply", "EA_Teleport" }, routed.Keys.Where(k => k.StartsWith("EA_")).OrderBy(k => k));
        foreach (var c in Commands.All)
        {
            Assert.Contains("adm:" + c.En, global::Terminal.commands.Keys);
            if (c.Fr != null) Assert.Contains("adm:" + c.Fr, global::Terminal.commands.Keys);
        }
    }
}
