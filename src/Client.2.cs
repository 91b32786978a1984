using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EmeraudeAdmin
{
    // Cliente : rien d'autre que renvoyer ce que le jeu fait déjà. Tourne chez
    // CHAQUE joueur, donc reste léger : une vérification par seconde, et pas
    // d'inventaire complet tant que rien n'a changé.
    internal static class Client
    {
        private const float CheckEvery = 1f;

        private static Player tracked;
        private static Dictionary<string, int> last;
        private static string lastSnapshot;
        private static float nextCheck;
        private static float nextSnapshot;

        // Un objet et sa qualité : un bronze amélioré n'est pas un bronze.
        private static string Key(ItemDrop.ItemData item)
        {
            // Items without a drop prefab fall back to the shared name, so two different items can
            // share one key.
            string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
            // Quality 1 keeps the bare name, so the key of an ordinary item matches the prefab
            // name used by give.
            return item.m_quality > 1 ? $"{name}*{item.m_quality}" : name;
        }

        /// <summary>
        /// Stacks of the same key add up: two stacks of 20 and 15 become one entry of 35.
        /// </summary>
        private static Dictionary<string, int> Count(Player p)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                string key = Key(item);
                counts.TryGetValue(key, out int n);
                counts[key] = n + item.m_stack;
            }

            return counts;
        }

        private static void Send(string kind, Player p, string data)
        {
            // Routed with no target, which the game sends to the server; the position travels with
            // every report.
            ZRoutedRpc.instance.InvokeRoutedRPC("EA_Log", kind, p.transform.position, data);
        }

        /// <summary>
        /// Config is read on every call, so a change applies at the next snapshot scheduling.
        /// </summary>
        private static float SnapshotEvery => Plugin.SnapshotEveryMinutes.Value * 60f;

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                // Forgetting the player makes the next character, or the same one after respawn,
                // count as new.
                tracked = null;
                return;
            }

            if (Time.time < nextCheck)
            {
                return;
            }

            // The next check is scheduled before any work, so the early returns below still wait a
            // full second.
            nextCheck = Time.time + CheckEvery;
            Dictionary<string, int> now = Count(p);

            // Nouveau personnage (ou retour chez soi après une mort ailleurs).
            if (p != tracked)
            {
                tracked = p;
                // The baseline is taken here, so the first tick of a character sends a full
                // inventory and never a delta.
                last = now;
                lastSnapshot = Net.Encode(now);
                nextSnapshot = Time.time + SnapshotEvery;
                Send("apparition", p, lastSnapshot);
                return;
            }

            // Ce qui a changé depuis la dernière observation.
            Dictionary<string, int> delta = new Dictionary<string, int>();
            // The union catches keys that vanished: 12 wood before and none now gives a delta of
            // -12.
            foreach (string key in now.Keys.Union(last.Keys))
            {
                now.TryGetValue(key, out int after);
                last.TryGetValue(key, out int before);
                if (after != before)
                {
                    delta[key] = after - before;
                }
            }

            if (delta.Count > 0)
            {
                Send("delta", p, Net.Encode(delta));
            }

            // The baseline moves forward even when the send fails, so a lost delta is corrected
            // only by the next full inventory.
            last = now;

            // De temps en temps, l'inventaire complet : un delta perdu ne laisse
            // donc pas l'inventaire du journal faux bien longtemps.
            if (Time.time >= nextSnapshot)
            {
                nextSnapshot = Time.time + SnapshotEvery;
                string snapshot = Net.Encode(now);
                // An unchanged inventory is not sent again, but the timer is reset anyway.
                if (snapshot != lastSnapshot)
                {
                    Send("inventaire", p, snapshot);
                }

                lastSnapshot = snapshot;
            }
        }

        public static void OnSaved(Player p)
        {
            // A dedicated server has no local player to report, and without a network there is
            // nowhere to send.
            if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsDedicated())
            {
                return;
            }

            // The baseline is reset to the saved state, so the next tick sends no delta for what
            // the save already contains.
            last = Count(p);
            lastSnapshot = Net.Encode(last);
            Send("sauvegarde", p, lastSnapshot);
        }

        public static void OnDeath(Player p)
        {
            if (ZRoutedRpc.instance != null)
            {
                // Sent from the death prefix, before the game empties the inventory into the
                // grave.
                Send("mort", p, Net.Encode(Count(p)));
            }
        }

        public static void OnReply(long sender, string text)
        {
            // Replies come only from the host; any other sender is ignored.
            if (!Net.FromServer(sender))
            {
                return;
            }

            Console.instance?.Print("[Emeraude Admin] " + text);
        }

        public static void OnTeleport(long sender, Vector3 pos, bool exact)
        {
            Player p = Player.m_localPlayer;
            if (!Net.FromServer(sender) || p == null)
            {
                return;
            }

            // The exact flag is received but not used; the teleport always takes the
            // distant-teleport path.
            p.TeleportTo(pos, p.transform.rotation, true);
        }

        public static void OnGive(long sender, string prefab, int amount, int quality)
        {
            Player p = Player.m_localPlayer;
            if (!Net.FromServer(sender) || p == null)
            {
                return;
            }

            GameObject prefabObject = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return;
            }

            // At least 1, so a max stack size of 0 cannot make the loop run forever.
            int stack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            Inventory inv = p.GetInventory();
            int left = amount;
            while (left > 0)
            {
                int part = Math.Min(left, stack);

                // AddItem refuse si c'est plein : dans ce cas on dépose au sol,
                // à côté du joueur, plutôt que de perdre l'objet.
                if (inv.AddItem(prefab, part, quality, 0, 0, "", false, false) == null)
                {
                    // A clone, so the prefab's own item data is left unchanged.
                    ItemDrop.ItemData data = drop.m_itemData.Clone();
                    data.m_quality = quality;
                    data.m_dropPrefab = prefabObject;
                    ItemDrop.DropItem(data, part, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                }

                // Subtracts a full stack even for a smaller final part, which only ends the loop
                // sooner.
                left -= stack;
            }

            // Shows the amount that was asked for, whether it went into the inventory or onto the
            // ground.
            p.Message(MessageHud.MessageType.Center, $"Reçu : {amount} {prefab}");
        }
    }
}
