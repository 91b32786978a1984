using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EmeraudeAdmin
{
    // Le mod doit être chargé chez le client ET sur le serveur dédié.
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "emeraude.admin";
        public const string Name = "Emeraude Admin";
        public const string Version = "1.2.0";

        internal static ConfigEntry<int> PositionEverySeconds;
        internal static ConfigEntry<int> SnapshotEveryMinutes;
        internal static ConfigEntry<int> KeptSaves;

        private void Awake()
        {
            // Out-of-range values are clamped by the acceptable range, for example 5 becomes 10.
            PositionEverySeconds = Config.Bind("Journal", "PositionEverySeconds", 60,
                new ConfigDescription("Serveur : intervalle entre deux positions notées pour chaque joueur, en secondes.",
                    new AcceptableValueRange<int>(10, 3600)));
            SnapshotEveryMinutes = Config.Bind("Journal", "SnapshotEveryMinutes", 5,
                new ConfigDescription("Joueur : intervalle entre deux inventaires complets envoyés au serveur (seulement s'il a changé), en minutes.",
                    new AcceptableValueRange<int>(1, 60)));
            KeptSaves = Config.Bind("Journal", "KeptSaves", 3,
                new ConfigDescription("Serveur : nombre de périodes de sauvegarde archivées par joueur (<joueur>.1.log, .2.log…).",
                    new AcceptableValueRange<int>(1, 20)));

            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            // Console déjà initialisée : le patch de catalogue a donc tourné trop tôt.
            if (HarmonyLib.Traverse.Create(typeof(Terminal)).Field<bool>("m_terminalInitialized").Value)
            {
                Commands.Register();
            }

            Logger.LogInfo(Name + " " + Version + " chargé");
        }

        private void Update()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }

            // A listen host runs both the server side and its own client side.
            if (ZNet.instance.IsServer())
            {
                Server.Tick();
            }

            Client.Tick();
        }
    }
}
