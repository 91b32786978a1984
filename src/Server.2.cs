using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace EmeraudeAdmin
{
    internal static class Server
    {
        /// <summary>
        /// No BOM, so appending to a file never adds a marker in the middle.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        // Qui joue en ce moment, et ce qu'il possède d'après ses déclarations.
        private static readonly HashSet<long> online = new HashSet<long>();
        private static readonly Dictionary<long, Dictionary<string, int>> inventories = new Dictionary<long, Dictionary<string, int>>();
        private static float nextPosition;

        private static string dir;

        private static string Dir
        {
            get
            {
                if (dir == null)
                {
                    // The directory is created on first use, under the BepInEx config folder.
                    dir = Path.Combine(BepInEx.Paths.ConfigPath, "journal");
                    Directory.CreateDirectory(dir);
                }

                return dir;
            }
        }

        // Rattaché au compte Steam et non au nom du personnage : deux joueurs
        // peuvent avoir un personnage au même nom.
        private static string SteamId(ZNetPeer peer) =>
            (peer?.m_socket?.GetHostName()) ?? "hote";

        private static string Clean(string s) =>
            new string((s ?? "").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());

        private static string FileOf(ZNetPeer peer, string name) => Clean(name) + "_" + Clean(SteamId(peer));

        private static void Write(string file, string line)
        {
            try
            {
                File.AppendAllText(Path.Combine(Dir, file), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + line + "\n", Utf8);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Emeraude Admin] écriture du journal impossible : " + e.Message);
            }
        }

        private static void Journal(ZNetPeer peer, string name, Vector3 pos, string text) =>
            Write(FileOf(peer, name) + ".log", Net.Pos(pos) + " | " + text);

        // Archive le journal : <fichier>.log devient .1.log, .1.log devient .2.log…
        // et le plus ancien au-delà de KeptSaves est supprimé.
        private static void Rotate(string file)
        {
            string PathOf(int n) => Path.Combine(Dir, n == 0 ? file + ".log" : $"{file}.{n}.log");

            try
            {
                int kept = Plugin.KeptSaves.Value;
                // The oldest archive, at number KeptSaves, is deleted first, so the moves below
                // never land on an existing file.
                File.Delete(PathOf(kept));
                // Counts down so each file moves into a slot that is already free; with 3 kept:
                // delete .3, then .2→.3, .1→.2, .log→.1.
                for (int n = kept - 1; n >= 0; n--)
                {
                    if (File.Exists(PathOf(n)))
                    {
                        File.Move(PathOf(n), PathOf(n + 1));
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Emeraude Admin] archivage du journal impossible : " + e.Message);
            }
        }

        private static string Describe(Dictionary<string, int> inv) =>
            inv.Count == 0 ? "vide" : string.Join(", ", inv.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key} ×{kv.Value}"));

        private static string DescribeDelta(Dictionary<string, int> delta) =>
            string.Join(", ", delta.OrderBy(kv => kv.Key).Select(kv => (kv.Value > 0 ? "+" : "") + kv.Value + " " + kv.Key));

        private static IEnumerable<ZNetPeer> InGame() =>
            ZNet.instance.GetPeers().Where(p => p.IsReady() && !p.m_characterID.IsNone() && !string.IsNullOrEmpty(p.m_playerName));

        public static void Tick()
        {
            foreach (ZNetPeer peer in InGame())
            {
                // Pas de nom réseau tant que le jeu n'a pas reçu le PlayerInfo :
                // on attend plutôt que d'écrire un personnage anonyme.
                if (online.Add(peer.m_uid))
                {
                    Journal(peer, peer.m_playerName, peer.m_refPos, "connexion");
                }
            }

            if (Time.time < nextPosition)
            {
                return;
            }

            // The interval is read from config at every scheduling.
            nextPosition = Time.time + Plugin.PositionEverySeconds.Value;
            foreach (ZNetPeer peer in InGame())
            {
                Journal(peer, peer.m_playerName, peer.m_refPos, "position");
            }
        }

        // Seuls les joueurs notés en ligne laissent une trace de départ.
        public static void OnDisconnect(ZNetPeer peer)
        {
            // Remove fails for a peer never seen in game, so its departure is not logged.
            if (peer == null || !online.Remove(peer.m_uid))
            {
                return;
            }

            Journal(peer, peer.m_playerName, peer.m_refPos, "déconnexion");
            if (inventories.TryGetValue(peer.m_uid, out Dictionary<string, int> last))
            {
                Journal(peer, peer.m_playerName, peer.m_refPos, "inventaire au départ : " + Describe(last));
            }

            // Removed after the final journal entry, so a reconnect starts with an unknown
            // inventory.
            inventories.Remove(peer.m_uid);
        }

        public static void OnLog(long sender, string kind, Vector3 pos, string data)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // A null peer is the host's own report, named from its local profile.
            string name = peer?.m_playerName ?? Game.instance?.GetPlayerProfile()?.GetName() ?? "?";
            Dictionary<string, int> inv = Net.Decode(data);
            // Created before the switch; a delta arriving before any full inventory starts from
            // empty.
            if (!inventories.TryGetValue(sender, out Dictionary<string, int> current))
            {
                inventories[sender] = current = new Dictionary<string, int>();
            }

            switch (kind)
            {
                case "delta":
                    foreach (KeyValuePair<string, int> kv in inv)
                    {
                        current.TryGetValue(kv.Key, out int n);
                        // A count that reaches 0 is removed, so Describe never shows ×0.
                        if (n + kv.Value == 0)
                        {
                            current.Remove(kv.Key);
                        }
                        else
                        {
                            current[kv.Key] = n + kv.Value;
                        }
                    }

                    Journal(peer, name, pos, DescribeDelta(inv));
                    break;

                case "sauvegarde":
                    // A save replaces the tracked inventory outright, which corrects any drift
                    // from deltas.
                    inventories[sender] = inv;
                    Journal(peer, name, pos, "personnage sauvegardé, inventaire : " + Describe(inv));
                    // Logged before the rotation, so the save entry is the last line of the
                    // archived period.
                    Rotate(FileOf(peer, name));
                    break;

                case "mort":
                    // The tracked inventory is not cleared; the next report after respawn, which
                    // counts as a new character, replaces it.
                    Journal(peer, name, pos, "MORT, inventaire laissé dans la tombe : " + Describe(inv));
                    break;

                default:
                    // apparition and inventaire are full inventories and replace the tracked one.
                    inventories[sender] = inv;
                    Journal(peer, name, pos, kind + " : " + Describe(inv));
                    break;
            }
        }

        private static void Reply(long to, string text) =>
            ZRoutedRpc.instance.InvokeRoutedRPC(to, Net.Reply, text);

        // Noms homonymes possibles : égalité exacte d'abord, puis préfixe.
        private static ZNetPeer Find(string name, out string error)
        {
            List<ZNetPeer> peers = InGame().ToList();
            // An exact name wins over prefixes, so "Ana" still selects Ana when Anabelle is
            // online.
            List<ZNetPeer> exact = peers.Where(p => p.m_playerName.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
            List<ZNetPeer> matches = exact.Count > 0
                ? exact
                : peers.Where(p => p.m_playerName.StartsWith(name, StringComparison.OrdinalIgnoreCase)).ToList();

            // More than one match returns null with the list of candidates, instead of picking one
            // at random.
            error = matches.Count == 1 ? null
                    : matches.Count == 0 ? "Joueur « " + name + " » introuvable. En ligne : " + string.Join(", ", peers.Select(p => p.m_playerName))
                    : "« " + name + " » est ambigu : " + string.Join(", ", matches.Select(p => p.m_playerName));
            return matches.Count == 1 ? matches[0] : null;
        }

        // Les noms de prefab sont en anglais (« Copper », « Wood »…).
        private static GameObject FindItem(string name)
        {
            ObjectDB db = ObjectDB.instance;
            return db == null
                ? null
                : db.m_items.FirstOrDefault(i => i != null && i.name.Equals(name, StringComparison.OrdinalIgnoreCase) && i.GetComponent<ItemDrop>() != null);
        }

        public static void OnAdmin(long sender, string line)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }

            // L'hôte d'une partie en solo se donne toujours les droits : il ne
            // se met pas dans sa propre adminlist pour taper une commande.
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // The host's own messages carry its UID and may have no peer.
            bool host = sender == ZNet.GetUID();
            string name = host ? "hôte" : peer?.m_playerName ?? sender.ToString();
            // Only the server checks the admin list, keyed on the same Steam id as the journal.
            if (!host && (peer == null || !ZNet.instance.IsAdmin(SteamId(peer))))
            {
                // Refusals are logged too, with the id that was checked.
                Write("admin.log", "REFUSÉ " + name + " (" + SteamId(peer) + ") : " + line);
                Reply(sender, "Tu n'es pas admin du serveur (adminlist.txt).");
                return;
            }

            Write("admin.log", name + " : " + line);
            // Split on spaces with empty entries dropped, so extra spaces are ignored.
            Reply(sender, Run(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), name));
        }

        private static string Run(string[] a, string admin)
        {
            string who;
            switch (a.Length > 0 ? a[0] : "")
            {
                case "joueurs":
                {
                    List<ZNetPeer> peers = InGame().ToList();
                    return peers.Count == 0 ? "Personne en jeu." : string.Join("\n", peers.Select(p => p.m_playerName + " " + Net.Pos(p.m_refPos)));
                }

                case "pos":
                {
                    if (a.Length < 2)
                    {
                        return "Usage : adm:pos <joueur>";
                    }

                    ZNetPeer peer = Find(a[1], out who);
                    return peer == null ? who : peer.m_playerName + " est en " + Net.Pos(peer.m_refPos);
                }

                case "inv":
                {
                    if (a.Length < 2)
                    {
                        return "Usage : adm:inv <joueur>";
                    }

                    ZNetPeer peer = Find(a[1], out who);
                    if (peer == null)
                    {
                        return who;
                    }

                    return inventories.TryGetValue(peer.m_uid, out Dictionary<string, int> inv)
                        ? peer.m_playerName + " : " + Describe(inv)
                        : peer.m_playerName + " : inventaire inconnu (Emeraude Admin absent chez lui ?)";
                }

                case "tp":
                {
                    if (a.Length != 3 && a.Length != 4)
                    {
                        return "Usage : adm:tp <joueur> <joueur>  ou  adm:tp <joueur> <x> <z>";
                    }

                    ZNetPeer target = Find(a[1], out who);
                    if (target == null)
                    {
                        return who;
                    }

                    Vector3 dest;
                    bool exact;
                    string destNote;
                    if (a.Length == 4)
                    {
                        if (!float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                            !float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                        {
                            return "Coordonnées invalides : adm:tp <joueur> <x> <z>";
                        }

                        // Height 30 is a starting guess; with exact false, the client's ground
                        // check is left to the game.
                        dest = new Vector3(x, 30f, z);
                        exact = false;
                        destNote = $"({x:0}, {z:0})";
                    }
                    else
                    {
                        ZNetPeer dst = Find(a[2], out who);
                        if (dst == null)
                        {
                            return who;
                        }

                        // A small offset so the player does not appear inside the target.
                        dest = dst.m_refPos + new Vector3(1.5f, 0.5f, 0f);
                        exact = true;
                        destNote = dst.m_playerName + " " + Net.Pos(dst.m_refPos);
                    }

                    // Sent to the target's own client, since teleporting is done locally.
                    ZRoutedRpc.instance.InvokeRoutedRPC(target.m_uid, Net.Teleport, dest, exact);
                    Journal(target, target.m_playerName, target.m_refPos, "téléporté par " + admin + " vers " + destNote);
                    return target.m_playerName + " téléporté vers " + destNote + ".";
                }

                case "give":
                {
                    if (a.Length < 3)
                    {
                        return "Usage : adm:give <joueur> <objet> [quantité] [qualité]";
                    }

                    ZNetPeer target = Find(a[1], out who);
                    if (target == null)
                    {
                        return who;
                    }

                    GameObject item = FindItem(a[2]);
                    if (item == null)
                    {
                        return "Objet « " + a[2] + " » inconnu (nom anglais du prefab, ex. Copper, Tin, Bronze, Wood).";
                    }

                    int amount = 1;
                    int quality = 1;
                    // If TryParse fails, amount becomes 0, but the function returns at once.
                    if (a.Length > 3 && (!int.TryParse(a[3], out amount) || amount < 1 || amount > 9999))
                    {
                        return "Quantité invalide (1 à 9999).";
                    }

                    if (a.Length > 4 && (!int.TryParse(a[4], out quality) || quality < 1 || quality > 10))
                    {
                        return "Qualité invalide (1 à 10).";
                    }

                    // The canonical prefab name is sent, not what was typed, so case does not
                    // matter on the client.
                    ZRoutedRpc.instance.InvokeRoutedRPC(target.m_uid, Net.Give, item.name, amount, quality);
                    Journal(target, target.m_playerName, target.m_refPos, $"reçoit de {admin} : {amount} {item.name}" + (quality > 1 ? $" (qualité {quality})" : ""));
                    return $"{amount} {item.name} donné(s) à {target.m_playerName}.";
                }

                default:
                    return Commands.Help;
            }
        }
    }
}
