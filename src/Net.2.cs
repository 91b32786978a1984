using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EmeraudeAdmin
{
    // Les RPC doivent être enregistrés sur TOUS les pairs, sinon InvokeRoutedRPC
    // vers un joueur qui ne les connaît pas échoue en silence : client et serveur
    // s'enregistrent donc chacun de leur côté.
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class GameStartPatch
    {
        /// <summary>
        /// Runs once per Game.Start, after ZRoutedRpc exists, on the client and the server alike.
        /// </summary>
        private static void Postfix() => Net.Register();
    }

    // Catalogue de commandes : figure alors aussi dans l'aide de la console.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class TerminalPatch
    {
        private static void Postfix() => Commands.Register();
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    internal static class DisconnectPatch
    {
        /// <summary>
        /// Prefix, so the peer still has its name and position when the departure is logged.
        /// </summary>
        private static void Prefix(ZNetPeer peer)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                Server.OnDisconnect(peer);
            }
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.SavePlayerProfile))]
    internal static class SaveProfilePatch
    {
        private static void Postfix(Game __instance)
        {
            // A save timer of 0 marks a save that really happened, so ticks that only count down
            // are not reported.
            if (__instance.m_saveTimer == 0f && Player.m_localPlayer != null)
            {
                Client.OnSaved(Player.m_localPlayer);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class DeathPatch
    {
        private static void Prefix(Player __instance)
        {
            // Every death triggers OnDeath, but only the local player's death is reported, so each
            // death is reported once.
            if (__instance == Player.m_localPlayer)
            {
                Client.OnDeath(__instance);
            }
        }
    }

    internal static class Net
    {
        public const string Log = "EA_Log";           // client -> serveur : kind, pos, données
        public const string Admin = "EA_Admin";       // client -> serveur : commande admin
        public const string Reply = "EA_Reply";       // serveur -> client : réponse
        public const string Teleport = "EA_Teleport"; // serveur -> client : Vector3, exact
        public const string Give = "EA_Give";         // serveur -> client : prefab, quantité, qualité

        /// <summary>
        /// Handlers are registered on every peer; each one checks for itself that it runs on the
        /// right side.
        /// </summary>
        public static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            rpc.Register<string, Vector3, string>(Log, Server.OnLog);
            rpc.Register<string>(Admin, Server.OnAdmin);
            rpc.Register<string>(Reply, Client.OnReply);
            rpc.Register<Vector3, bool>(Teleport, Client.OnTeleport);
            rpc.Register<string, int, int>(Give, Client.OnGive);
        }

        // Un appelant quelconque pourrait usurper le serveur : il faut que la
        // source soit bien notre pair hôte.
        public static bool FromServer(long sender)
        {
            if (ZNet.instance.IsServer())
            {
                // On the host, its own messages carry its own UID.
                return sender == ZNet.GetUID();
            }

            ZNetPeer host = ZNet.instance.GetServerPeer();
            return host != null && host.m_uid == sender;
        }

        // « objet:quantité » séparés par « ; »
        public static string Encode(Dictionary<string, int> items) =>
            string.Join(";", items.Where(kv => kv.Value != 0).Select(kv => kv.Key + ":" + kv.Value));

        public static Dictionary<string, int> Decode(string text)
        {
            Dictionary<string, int> result = new Dictionary<string, int>();
            foreach (string part in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Uses the last colon, so a key that contains ':' still splits correctly.
                int colon = part.LastIndexOf(':');
                // A colon at position 0 means an empty name; entries without a number are skipped.
                if (colon > 0 && int.TryParse(part.Substring(colon + 1), out int amount))
                {
                    result[part.Substring(0, colon)] = amount;
                }
            }

            return result;
        }

        public static string Pos(Vector3 p) => $"({p.x:0}, {p.y:0}, {p.z:0})";
    }
}
