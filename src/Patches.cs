/*
 * Hooks the game's lifecycle into the plugin with Harmony patches, and declares the plugin entry
 * point. Game start registers the network routes, terminal setup registers the commands, and
 * disconnect, save, death and spawn are passed to Server or Client. Damage dealt is scaled by the
 * factor from the damage command. Plugin binds the settings, applies every patch and, each frame
 * of a networked game, runs Server.Tick on the server and Client.Tick everywhere.
 */
using HarmonyLib;
using UnityEngine;

namespace EmeraudeAdmin;

[HarmonyPatch(typeof(Game), nameof(Game.Start))]
internal static class GameStartPatch
{
    private static void Postfix() => Net.Register();                     // client and server: routes must be known on both sides
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
internal static class TerminalPatch
{
    private static void Postfix() => Commands.Register();
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
internal static class DisconnectPatch
{
    /// <summary>
    /// Runs before the game's own disconnect handling, and only on the server.
    /// </summary>
    private static void Prefix(ZNetPeer peer)
    {
        if (ZNet.instance != null && ZNet.instance.IsServer()) Server.OnDisconnect(peer);
    }
}

/// <summary>Full inventory sent when the game writes the player profile.</summary>
[HarmonyPatch(typeof(Game), nameof(Game.SavePlayerProfile))]
internal static class SaveProfilePatch
{
    private static void Postfix(Game __instance)
    {
        // The save timer is back at 0 only when the game has really written the profile.
        if (__instance.m_saveTimer == 0f && Player.m_localPlayer != null)
            Client.OnSaved(Player.m_localPlayer);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
internal static class DeathPatch
{
    /// <summary>
    /// OnDeath is patched for every Player, so only the local one reports its inventory.
    /// </summary>
    private static void Prefix(Player __instance)
    {
        if (__instance == Player.m_localPlayer) Client.OnDeath(__instance);
    }
}

/// <summary>Puts back on the restored character what the game forgets: god and ghost modes.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
internal static class SpawnedPatch
{
    private static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer) Client.Restore(__instance);
    }
}

/// <summary>Multiplies a player's damage by the factor set with the damage command.</summary>
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAttack))]
internal static class DamagePatch
{
    /// <summary>
    /// Reads SEMan's private m_character to find whose attack is being modified.
    /// </summary>
    private static readonly AccessTools.FieldRef<SEMan, Character> Owner = AccessTools.FieldRefAccess<SEMan, Character>("m_character");
    private static void Postfix(SEMan __instance, ref HitData hitData)
    {
        // Skipped outside a networked game and for attacks that are not a player's.
        if (ZNet.instance == null || !Owner(__instance).IsPlayer()) return;
        float f = Client.DamageFactor;
        if (f == 1f) return;
        // Every damage type is scaled: with a factor of 2, 30 slash becomes 60.
        hitData.m_damage.m_blunt *= f; hitData.m_damage.m_slash *= f; hitData.m_damage.m_pierce *= f;
        hitData.m_damage.m_chop *= f; hitData.m_damage.m_pickaxe *= f; hitData.m_damage.m_fire *= f;
        hitData.m_damage.m_frost *= f; hitData.m_damage.m_lightning *= f; hitData.m_damage.m_poison *= f;
        hitData.m_damage.m_spirit *= f;
    }
}

[BepInEx.BepInPlugin(Guid, Name, Version)]
public class Plugin : BepInEx.BaseUnityPlugin
{
    public const string Guid = "emeraude.admin";
    public const string Name = "Emeraude Admin";
    public const string Version = "1.5.0";

    /// <summary>
    /// Lang is read by L, and SnapshotEveryMinutes by Client; the other two are described as server
    /// settings.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<Language> Lang;
    internal static BepInEx.Configuration.ConfigEntry<int> PositionEverySeconds;
    internal static BepInEx.Configuration.ConfigEntry<int> SnapshotEveryMinutes;
    internal static BepInEx.Configuration.ConfigEntry<int> KeptSaves;

    private void Awake()
    {
        Lang = Config.Bind("General", "Language", Language.English, "Language of the in-game messages, of the replies to admins and of the journal (server side). / Langue des messages en jeu, des réponses aux admins et du journal (côté serveur).");
        PositionEverySeconds = Config.Bind("Journal", "PositionEverySeconds", 60,
            new BepInEx.Configuration.ConfigDescription("Server: interval between two logged positions for each player, in seconds.", new BepInEx.Configuration.AcceptableValueRange<int>(10, 3600)));
        SnapshotEveryMinutes = Config.Bind("Journal", "SnapshotEveryMinutes", 5,
            new BepInEx.Configuration.ConfigDescription("Player: interval between two full inventories sent to the server (only if it changed), in minutes.", new BepInEx.Configuration.AcceptableValueRange<int>(1, 60)));
        KeptSaves = Config.Bind("Journal", "KeptSaves", 3,
            new BepInEx.Configuration.ConfigDescription("Server: number of archived save periods kept per player (<player>.1.log, .2.log…).", new BepInEx.Configuration.AcceptableValueRange<int>(1, 20)));
        // Applies every class of this assembly marked with HarmonyPatch.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        // If the terminal was already set up before the plugin loaded, TerminalPatch will not run
        // again, so the commands are registered here.
        if (Traverse.Create(typeof(Terminal)).Field<bool>("m_terminalInitialized").Value) Commands.Register();
        Logger.LogInfo($"{Name} {Version} loaded ({Lang.Value})");
    }

    private void Update()
    {
        if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
        // A hosting player runs both ticks; on a dedicated server Client.Tick finds no local
        // player and returns.
        if (ZNet.instance.IsServer()) Server.Tick();
        Client.Tick();
    }
}
