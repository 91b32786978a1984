/*
 * Keeps the server's record of play: per-character journals, tracked inventories, admin commands
 * and deferred gives. Tick runs repeatedly. It polls a command file, journals each new arrival
 * once through the online set, and journals every player's position at a configured interval.
 * Client reports reach OnLog, which keeps the inventories dictionary (keyed by sender uid) current
 * and writes the journals. Admin chat reaches OnAdmin, and file commands reach CheckInbox, and
 * both feed Run, which resolves players with Find and acts through routed RPCs. Journals are files
 * named after the cleaned player name and account id, and admin actions also go to admin.log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EmeraudeAdmin;

/// <summary>Writes down what happens, on the server — where it cannot be faked.</summary>
internal static partial class Server
{
    /// <summary>
    /// Text is written as UTF-8 without a byte-order mark.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>
    /// Set on first use by Dir.
    /// </summary>
    static string dir;
    /// <summary>
    /// Uids whose connection has already been journaled. Tick adds to it and OnDisconnect removes
    /// from it, so each connect and each disconnect is logged once.
    /// </summary>
    static readonly HashSet<long> online = new();
    /// <summary>
    /// The last known inventory per sender uid, as item name to count. Full reports replace it and
    /// deltas adjust it.
    /// </summary>
    static readonly Dictionary<long, Dictionary<string, int>> inventories = new();
    /// <summary>
    /// The Time.time at which the next round of position lines is due.
    /// </summary>
    static float nextPosition;
    /// <summary>
    /// A single fake peer, created once by Host and refreshed on each call.
    /// </summary>
    static ZNetPeer host; // the listen server, seen as a player
    /// <summary>
    /// The upper bound for the damage multiplier.
    /// </summary>
    const float MaxDamage = 1000f;
    /// <summary>
    /// Seconds between two polls of the command file.
    /// </summary>
    const float InboxEvery = 2f;
    const char Tab = '\t';

    /// <summary>
    /// A delegate bound once to ZNet's non-public InternalKick(ZNetPeer). The ZNet instance is
    /// passed as its first argument.
    /// </summary>
    static readonly Action<ZNet, ZNetPeer> KickPeer =
        AccessTools.MethodDelegate<Action<ZNet, ZNetPeer>>(AccessTools.Method(typeof(ZNet), "InternalKick", new[] { typeof(ZNetPeer) }), null, true);

    static string Dir
    {
        get
        {
            // The folder is created on first access, and CreateDirectory does nothing when it
            // already exists.
            if (dir == null) { dir = Path.Combine(Paths.ConfigPath, "journal"); Directory.CreateDirectory(dir); }
            return dir;
        }
    }

    /// <summary>
    /// The socket's host name serves as the account id. The fake host peer has no socket, so it
    /// gets "hote".
    /// </summary>
    static string SteamId(ZNetPeer peer) => peer?.m_socket?.GetHostName() ?? "hote";

    /// <summary>
    /// Every character other than a letter, digit, '-' or '_' becomes '_', and null gives "". For
    /// example, "Jean Paul!" becomes "Jean_Paul_".
    /// </summary>
    static string Clean(string s) => new((s ?? "").Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());

    /// <summary>
    /// The file name is the cleaned name, an underscore, then the cleaned id. PlayerOf and
    /// KnownPlayers recover the name by cutting at the last underscore.
    /// </summary>
    static string FileOf(ZNetPeer peer, string name) => Clean(name) + "_" + Clean(SteamId(peer));

    static void Write(string file, string line)
    {
        // Each line gets a local timestamp. A write failure only logs a warning, so journaling
        // never throws into the caller.
        try { File.AppendAllText(Path.Combine(Dir, file), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {line}\n", Utf8); }
        catch (Exception e) { Debug.LogWarning("[Emeraude Admin] cannot write the journal: " + e.Message); }
    }

    /// <summary>
    /// A journal line reads: position | text, after the timestamp.
    /// </summary>
    static void Journal(ZNetPeer peer, string name, Vector3 pos, string text) =>
        Write(FileOf(peer, name) + ".log", Net.Pos(pos) + " | " + text);

    /// <summary>Moves a character's journal aside, keeping the last few as numbered archives.</summary>
    static void Rotate(string file)
    {
        // Index 0 is the live file name.log, and index i is name.i.log.
        string PathOf(int i) => Path.Combine(Dir, i == 0 ? file + ".log" : $"{file}.{i}.log");
        try
        {
            // With KeptSaves = 3: name.3.log is deleted, 2 moves to 3, 1 to 2, and the live file
            // to 1. The next Write then starts a fresh live file. With 0, the live file is simply
            // deleted.
            int last = Plugin.KeptSaves.Value;
            File.Delete(PathOf(last));
            // The loop counts down so that each move lands on a slot already emptied.
            for (int i = last - 1; i >= 0; i--)
                if (File.Exists(PathOf(i))) File.Move(PathOf(i), PathOf(i + 1));
        }
        catch (Exception e) { Debug.LogWarning("[Emeraude Admin] cannot archive the journal: " + e.Message); }
    }

    /// <summary>
    /// Items are sorted by name, with "empty" when there are none.
    /// </summary>
    static string Describe(Dictionary<string, int> inv) =>
        inv.Count == 0 ? L.T("empty", "vide") : string.Join(", ", inv.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key} ×{kv.Value}"));

    /// <summary>
    /// Signs are explicit and items sorted by name: Wood +3 and Stone -2 give "-2 Stone, +3 Wood".
    /// </summary>
    static string DescribeDelta(Dictionary<string, int> delta) =>
        string.Join(", ", delta.OrderBy(kv => kv.Key).Select(kv => (kv.Value > 0 ? "+" : "") + kv.Value + " " + kv.Key));

    /// <summary>Every player the server knows about.</summary>
    static IEnumerable<ZNetPeer> InGame()
    {
        // Only peers that are ready, have a character and have a name count as in game.
        IEnumerable<ZNetPeer> remote = ZNet.instance.GetPeers()
            .Where(p => p.IsReady() && !p.m_characterID.IsNone() && !string.IsNullOrEmpty(p.m_playerName));
        ZNetPeer self = Host();
        // The host is appended last when it exists. The peer filter is lazy and runs again on
        // every enumeration.
        return self == null ? remote : remote.Concat(new[] { self });
    }

    /// <summary>The listen server plays too, but ZNet keeps no peer for it: build one, the others read nothing but these fields.</summary>
    static ZNetPeer Host()
    {
        Player player = Player.m_localPlayer;
        // A dedicated server, or a listen server with no character spawned, has no host player.
        if (ZNet.instance.IsDedicated() || player == null) return null;
        // The object is made without running the constructor, so every field these lines do not
        // set keeps its default value, such as a null socket.
        host ??= (ZNetPeer)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(ZNetPeer));
        host.m_uid = ZNet.GetUID();
        host.m_playerName = player.GetPlayerName();
        host.m_refPos = player.transform.position;
        host.m_characterID = player.GetZDOID();
        return host;
    }

    public static void Tick()
    {
        // This runs every tick, but CheckInbox throttles itself.
        CheckInbox();

        // HashSet.Add returns true only the first time a uid is seen, so "connected" is written
        // once per session.
        foreach (ZNetPeer p in InGame())
            if (online.Add(p.m_uid))
                Journal(p, p.m_playerName, p.m_refPos, L.T("connected", "connexion"));

        // Position lines are written only once per PositionEverySeconds interval.
        if (Time.time < nextPosition) return;
        nextPosition = Time.time + Plugin.PositionEverySeconds.Value;
        foreach (ZNetPeer p in InGame()) Journal(p, p.m_playerName, p.m_refPos, L.T("position", "position"));
    }

    public static void OnDisconnect(ZNetPeer peer)
    {
        // Unknown peers, and peers already removed, are ignored, so a second disconnect call
        // writes nothing.
        if (peer == null || !online.Remove(peer.m_uid)) return;
        Journal(peer, peer.m_playerName, peer.m_refPos, L.T("disconnected", "déconnexion"));
        // what they still carried: the day they die with the server offline, nothing will tell.
        if (inventories.TryGetValue(peer.m_uid, out Dictionary<string, int> inv))
            Journal(peer, peer.m_playerName, peer.m_refPos, L.T("inventory when leaving: ", "inventaire au départ : ") + Describe(inv));
        // The inventory is forgotten, so after a reconnect it stays unknown until the next full
        // report.
        inventories.Remove(peer.m_uid);
    }

    /// <summary>What a player reported: inventory, deltas, death, character saved.</summary>
    public static void OnLog(long sender, string kind, Vector3 pos, string data)
    {
        // Client reports are handled only on the server.
        if (!ZNet.instance.IsServer()) return;

        // the name comes from the network, which no longer exists for the listen server's own player
        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        // The local profile name covers the listen server's own player, who has no peer. When
        // neither is available, "?" is used.
        string name = peer?.m_playerName ?? Game.instance?.GetPlayerProfile()?.GetName() ?? "?";
        Dictionary<string, int> items = Net.Decode(data);
        // The tracked inventory starts empty on a sender's first report.
        if (!inventories.TryGetValue(sender, out Dictionary<string, int> state))
            inventories[sender] = state = new Dictionary<string, int>();

        switch (kind)
        {
            case "delta":
                foreach (KeyValuePair<string, int> kv in items)
                {
                    // A missing item reads as 0. Items that reach 0 are removed so Describe never
                    // lists them: 5 Wood with -5 is removed, and +3 of an absent item gives 3.
                    state.TryGetValue(kv.Key, out int quantity);
                    if (quantity + kv.Value == 0) state.Remove(kv.Key); else state[kv.Key] = quantity + kv.Value;
                }
                // The journal records the change itself, not the resulting totals.
                Journal(peer, name, pos, DescribeDelta(items));
                break;
            case "sauvegarde":
                // the character reached disk, we know the real inventory now
                inventories[sender] = items;
                Journal(peer, name, pos, L.T("character saved, inventory: ", "personnage sauvegardé, inventaire : ") + Describe(items));
                // a new character on a reused name (delete then create) starts a new story
                Rotate(FileOf(peer, name));
                break;
            case "mort":
                // the inventory the report carries, not this dictionary
                Journal(peer, name, pos, L.T("DIED, inventory left in the tombstone: ", "MORT, inventaire laissé dans la tombe : ") + Describe(items));
                break;
            // Any other kind is taken as a full inventory, and replaces the tracked one.
            default:
                inventories[sender] = items;
                Journal(peer, name, pos, (kind == "apparition" ? L.T("spawned with", "apparition") : L.T("inventory", "inventaire")) + L.T(": ", " : ") + Describe(items));
                // gives queued while the player was offline are handed over now
                if (kind == "apparition") DeliverPending(sender, peer, name, pos);
                break;
        }
    }

    /// <summary>
    /// Replies are sent only to the asker.
    /// </summary>
    static void Reply(long to, string text) => ZRoutedRpc.instance.InvokeRoutedRPC(to, Net.Reply, text);

    /// <summary>A single player, matching exactly or by beginning, with enough spelling for any keyboard.</summary>
    static ZNetPeer Find(string name, out string error)
    {
        List<ZNetPeer> all = InGame().ToList();
        // An exact name wins over beginnings. With Alice and Alicea online, "alice" finds Alice
        // alone.
        List<ZNetPeer> exact = all.Where(p => p.m_playerName.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        // With no exact match, the beginning is used. With Alice and Albert online, "al" finds
        // both.
        List<ZNetPeer> found = exact.Count > 0
            ? exact
            : all.Where(p => p.m_playerName.StartsWith(name, StringComparison.OrdinalIgnoreCase)).ToList();
        // error is null only when a single player matches. Otherwise it lists everyone online, or
        // the ambiguous candidates.
        error = found.Count == 1 ? null
            : (found.Count == 0
                ? L.T("Player \"" + name + "\" not found. Online: ", "Joueur « " + name + " » introuvable. En ligne : ") + string.Join(", ", all.Select(p => p.m_playerName))
                : L.T("\"" + name + "\" is ambiguous: ", "« " + name + " » est ambigu : ") + string.Join(", ", found.Select(p => p.m_playerName)));
        return found.Count == 1 ? found[0] : null;
    }

    static GameObject FindItem(string name)
    {
        ObjectDB db = ObjectDB.instance;
        // The item must be in ObjectDB under that prefab name, compared without regard to case,
        // and must carry an ItemDrop.
        return db is null ? null : db.m_items.FirstOrDefault(i => i != null && i.name.Equals(name, StringComparison.OrdinalIgnoreCase) && i.GetComponent<ItemDrop>() != null);
    }

    public static void OnAdmin(long sender, string line)
    {
        if (!ZNet.instance.IsServer()) return;

        ZNetPeer asker = ZNet.instance.GetPeer(sender);
        // The listen server's own uid is treated as an admin without checking the admin list.
        bool itself = sender == ZNet.GetUID(); // the listen server
        string admin = itself ? "hôte" : asker?.m_playerName ?? sender.ToString();
        // Any other sender needs a known peer whose account id is in the server's admin list.
        if (!itself && (asker == null || !ZNet.instance.IsAdmin(SteamId(asker))))
        {
            // Refused attempts are written to admin.log with the full command line.
            Write("admin.log", L.T("REFUSED ", "REFUSÉ ") + admin + " (" + SteamId(asker) + ") : " + line);
            Reply(sender, L.T("You are not an admin of this server (adminlist.txt).", "Tu n'es pas admin du serveur (adminlist.txt)."));
            return;
        }

        Write("admin.log", admin + " : " + line);
        // The line is split on spaces with empty entries dropped, so repeated spaces do not create
        // empty arguments.
        Reply(sender, Run(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), admin, sender));
    }

    static string Run(string[] a, string admin, long sender)
    {
        string error;
        // Canonical maps the command word. A blank line passes "" and ends up at the default case.
        string cmd = Commands.Canonical(a.Length > 0 ? a[0] : "");

        switch (cmd)
        {
            case "players":
                // This local list is separate from the online field.
                List<ZNetPeer> online = InGame().ToList();
                return online.Count == 0 ? L.T("Nobody in game.", "Personne en jeu.") : string.Join("\n", online.Select(p => p.m_playerName + " " + Net.Pos(p.m_refPos)));

            case "pos":
                if (a.Length < 2) return L.T("Usage: adm:pos <player>", "Usage : adm:pos <joueur>");
                ZNetPeer seen = Find(a[1], out error);
                return seen != null ? seen.m_playerName + L.T(" is at ", " est en ") + Net.Pos(seen.m_refPos) : error;

            case "inv":
                if (a.Length < 2) return L.T("Usage: adm:inv <player>", "Usage : adm:inv <joueur>");
                ZNetPeer carrier = Find(a[1], out error);
                if (carrier == null) return error;
                return inventories.TryGetValue(carrier.m_uid, out Dictionary<string, int> inv)
                    ? carrier.m_playerName + L.T(": ", " : ") + Describe(inv)
                    : carrier.m_playerName + L.T(": inventory unknown (Emeraude Admin not installed on their game?)", " : inventaire inconnu (Emeraude Admin absent chez lui ?)");

            case "tp":
                // Three words move a player to another player, and four words move a player to x
                // and z.
                if (a.Length != 3 && a.Length != 4)
                    return L.T("Usage: adm:tp <player> <player>  or  adm:tp <player> <x> <z>", "Usage : adm:tp <joueur> <joueur>  ou  adm:tp <joueur> <x> <z>");
                ZNetPeer moved = Find(a[1], out error);
                if (moved == null) return error;
                Vector3 destination;
                bool onGround;
                string where;
                if (a.Length == 4)
                {
                    if (!float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                        !float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                        return L.T("Invalid coordinates: adm:tp <player> <x> <z>", "Coordonnées invalides : adm:tp <joueur> <x> <z>");
                    // A coordinate target is placed at height 30, with the ground flag false.
                    destination = new Vector3(x, 30f, z);
                    onGround = false;
                    where = $"({x:0}, {z:0})";
                }
                else
                {
                    ZNetPeer there = Find(a[2], out error);
                    if (there == null) return error;
                    // A player target is offset 1.5 on x and 0.5 up, with the ground flag true.
                    destination = there.m_refPos + new Vector3(1.5f, 0.5f, 0);
                    onGround = true;
                    where = there.m_playerName + " " + Net.Pos(there.m_refPos);
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(moved.m_uid, Net.Teleport, destination, onGround);
                Journal(moved, moved.m_playerName, moved.m_refPos, L.T("teleported by " + admin + " to " + where, "téléporté par " + admin + " vers " + where));
                return moved.m_playerName + L.T(" teleported to " + where + ".", " téléporté vers " + where + ".");

            case "give":
            {
                if (a.Length < 3)
                    return L.T("Usage: adm:give <player> <item> [amount] [quality]", "Usage : adm:give <joueur> <objet> [quantité] [qualité]");
                GameObject prefab = FindItem(a[2]);
                if (prefab == null) return L.T("Unknown item \"" + a[2] + "\" (English prefab name, e.g. Copper, Tin, Bronze, Wood).", "Objet « " + a[2] + " » inconnu (nom anglais du prefab, ex. Copper, Tin, Bronze, Wood).");
                int amount = 1, quality = 1;
                // A failed TryParse leaves amount at 0, but the error returns before it is used.
                // Quality is checked the same way below.
                if (a.Length > 3 && (!int.TryParse(a[3], out amount) || amount < 1 || amount > 9999))
                    return L.T("Invalid amount (1 to 9999).", "Quantité invalide (1 à 9999).");
                if (a.Length > 4 && (!int.TryParse(a[4], out quality) || quality < 1 || quality > 10))
                    return L.T("Invalid quality (1 to 10).", "Qualité invalide (1 à 10).");
                ZNetPeer to = Find(a[1], out error);
                if (to == null)
                {
                    // ambiguous: it is online, and two match
                    if (InGame().Any(p => p.m_playerName.StartsWith(a[1], StringComparison.OrdinalIgnoreCase))) return error;
                    // Otherwise the name is looked up among players with a journal, and the give
                    // is queued for their next spawn.
                    string absent = FindAbsent(a[1], out error);
                    if (absent == null) return error;
                    QueueGive(absent, prefab.name, amount, quality, admin);
                    return L.T($"{absent} is not online: {amount} {prefab.name} will be given at their next spawn (adm:pending).", $"{absent} n'est pas en ligne : {amount} {prefab.name} lui sera remis à sa prochaine apparition (adm:attente).");
                }
                // The prefab's own name is sent, so "copper" goes out as the database spelling.
                ZRoutedRpc.instance.InvokeRoutedRPC(to.m_uid, Net.Give, prefab.name, amount, quality);
                Journal(to, to.m_playerName, to.m_refPos, L.T($"receives from {admin}: {amount} {prefab.name}", $"reçoit de {admin} : {amount} {prefab.name}") + (quality > 1 ? L.T(" (quality " + quality + ")", " (qualité " + quality + ")") : ""));
                return L.T($"{amount} {prefab.name} given to {to.m_playerName}.", $"{amount} {prefab.name} donné(s) à {to.m_playerName}.");
            }

            case "pending":
                return Pending(a);

            case "portal":
                return Portal(a, admin);

            case "take":
            {
                if (a.Length < 3) return L.T("Usage: adm:take <player> <item> [amount]", "Usage : adm:take <joueur> <objet> [quantité]");
                ZNetPeer poor = Find(a[1], out error);
                if (poor == null) return error;
                GameObject prefab = FindItem(a[2]);
                if (prefab == null) return L.T("Unknown item \"" + a[2] + "\" (English prefab name).", "Objet « " + a[2] + " » inconnu (nom anglais du prefab).");
                int amount = 1;
                if (a.Length > 3 && (!int.TryParse(a[3], out amount) || amount < 1 || amount > 9999))
                    return L.T("Invalid amount (1 to 9999).", "Quantité invalide (1 à 9999).");
                // The take request goes to the player's client, which removes what it can. That is
                // why the reply says "fewer if they had less".
                Do(poor.m_uid, "take", $"{prefab.name} {amount}");
                Journal(poor, poor.m_playerName, poor.m_refPos, L.T($"{amount} {prefab.name} taken by {admin}", $"{amount} {prefab.name} retiré(s) par {admin}"));
                return L.T($"{amount} {prefab.name} taken from {poor.m_playerName} (fewer if they had less).", $"{amount} {prefab.name} retiré(s) à {poor.m_playerName} (moins s'il en avait moins).");
            }

            case "skill":
            {
                if (a.Length < 4) return L.T("Usage: adm:skill <player> <skill> <level>  (skills: ", "Usage : adm:skill <joueur> <compétence> <niveau>  (compétences : ") + SkillNames + ")";
                ZNetPeer target = Find(a[1], out error);
                if (target == null) return error;
                // Enum.TryParse also accepts numbers, so IsDefined rejects numbers that name no
                // skill. None and All are excluded.
                if (!Enum.TryParse(a[2], true, out Skills.SkillType skill) || skill == Skills.SkillType.None || skill == Skills.SkillType.All || !Enum.IsDefined(typeof(Skills.SkillType), skill))
                    return L.T("Unknown skill \"" + a[2] + "\". Skills: ", "Compétence « " + a[2] + " » inconnue. Compétences : ") + SkillNames;
                if (!float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float level) || level < 0f || level > 100f)
                    return L.T("Invalid level (0 to 100).", "Niveau invalide (0 à 100).");
                Do(target.m_uid, "skill", skill + " " + level.ToString(CultureInfo.InvariantCulture));
                Journal(target, target.m_playerName, target.m_refPos, L.T($"skill {skill} set to {level} by {admin}", $"compétence {skill} mise à {level} par {admin}"));
                return L.T($"{skill} of {target.m_playerName} set to {level}.", $"{skill} de {target.m_playerName} mis à {level}.");
            }

            case "heal":
            case "repair":
            {
                // Canonical turns the typed word back into "heal" or "repair".
                string action = Commands.Canonical(a[0]);
                if (a.Length < 2) return L.T("Usage: adm:" + action + " <player>", "Usage : adm:" + action + " <joueur>");
                ZNetPeer target = Find(a[1], out error);
                if (target == null) return error;
                Do(target.m_uid, action, "");
                Journal(target, target.m_playerName, target.m_refPos, action == "heal" ? L.T("healed by " + admin, "soigné par " + admin) : L.T("items repaired by " + admin, "objets réparés par " + admin));
                return action == "heal" ? L.T(target.m_playerName + " healed.", target.m_playerName + " soigné.") : L.T("Items of " + target.m_playerName + " repaired.", "Objets de " + target.m_playerName + " réparés.");
            }

            case "god":
            case "fly":
            case "ghost":
            {
                string action = Commands.Canonical(a[0]);
                // no name: the administrator in person
                int next = 1;
                long uid = sender;
                string name = admin;
                ZNetPeer who = ZNet.instance.GetPeer(sender);
                // A first argument that is not on or off is taken as a player name, which moves
                // the state to index 2. "god Bob on" targets Bob, while "god off" targets the
                // sender.
                if (a.Length > 1 && !IsState(a[1]))
                {
                    who = Find(a[1], out error);
                    if (who == null) return error;
                    uid = who.m_uid;
                    name = who.m_playerName;
                    next = 2;
                }
                else if (FromServerFile(sender))
                    return L.T("From the server, name a player: " + action + " <player> [on|off]", "Depuis le serveur, nomme un joueur : " + action + " <joueur> [on|off]");
                // A missing or unrecognised state becomes "toggle".
                string state = a.Length > next && IsState(a[next]) ? a[next].ToLowerInvariant() : "toggle";
                Do(uid, action, state);
                // who can be null, for example for the listen host, who has no peer. The line is
                // then journaled at position zero.
                Journal(who, name, who != null ? who.m_refPos : Vector3.zero, L.T(action + " mode " + state + " by " + admin, "mode " + action + " " + state + " par " + admin));
                return L.T(action + " mode (" + state + ") sent to " + name + ": the message on their screen confirms it.", "Mode " + action + " (" + state + ") envoyé à " + name + " : le message sur son écran le confirme.");
            }

            case "damage":
            {
                string usage = L.T("Usage: adm:damage [player] <multiplier>, 1 = normal", "Usage : adm:degats [joueur] <multiplicateur>, 1 = normal");
                // A comma is turned into a dot, so "1,5" reads as 1.5.
                string last = a.Length > 1 ? a[a.Length - 1].Replace(',', '.') : "";
                // The command takes two or three words, and the multiplier must be above 0 and at
                // most MaxDamage.
                if (a.Length < 2 || a.Length > 3 || !float.TryParse(last, NumberStyles.Float, CultureInfo.InvariantCulture, out float multiplier) || multiplier <= 0 || multiplier > MaxDamage)
                    return usage + L.T($" (between 0 and {MaxDamage})", $" (entre 0 et {MaxDamage})");
                if (a.Length == 2 && FromServerFile(sender))
                    return usage + L.T(" (from the server, name a player)", " (depuis le serveur, nomme un joueur)");
                long uid = sender;
                string name = admin;
                ZNetPeer who = ZNet.instance.GetPeer(sender);
                // With three words the middle one names the player. With two words the sender is
                // the target.
                if (a.Length == 3)
                {
                    who = Find(a[1], out error);
                    if (who == null) return error;
                    uid = who.m_uid;
                    name = who.m_playerName;
                }
                string value = multiplier.ToString(CultureInfo.InvariantCulture);
                Do(uid, "damage", value);
                Journal(who, name, who != null ? who.m_refPos : Vector3.zero, L.T("damage x" + value + " by " + admin, "dégâts x" + value + " par " + admin));
                return L.T("Damage x" + value + " sent to " + name + ": the message on their screen confirms it.", "Dégâts x" + value + " envoyés à " + name + " : le message sur son écran le confirme.");
            }

            case "tomb":
                return Tomb(a, admin);

            case "journal":
                return JournalTail(a);

            case "ores":
                return Ores(a);

            case "say":
                if (a.Length < 2) return L.T("Usage: adm:say <message>", "Usage : adm:say <message>");
                string message = string.Join(" ", a.Skip(1));
                // The game's ShowMessage RPC goes to everybody, shown in the center of the screen.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ShowMessage", (int)MessageHud.MessageType.Center, message);
                return L.T("Message shown to everyone: ", "Message affiché à tous : ") + message;

            case "day":
            case "night":
                return SkipTime(cmd == "night");

            case "raid":
                return Raid(a, admin);

            case "kick":
            {
                if (a.Length < 2) return L.T("Usage: adm:kick <player> [reason]", "Usage : adm:kick <joueur> [raison]");
                ZNetPeer victim = Find(a[1], out error);
                if (victim == null) return error;
                // The fake host peer is compared by reference.
                if (victim == host) return L.T("The host can't be kicked.", "On ne peut pas expulser l'hôte.");
                string reason = string.Join(" ", a.Skip(2));
                // The reason is shown on the player's screen before the kick, and only when one
                // was given.
                if (reason.Length > 0)
                    ZRoutedRpc.instance.InvokeRoutedRPC(victim.m_uid, "ShowMessage", (int)MessageHud.MessageType.Center, L.T("Kicked: ", "Expulsé : ") + reason);
                Journal(victim, victim.m_playerName, victim.m_refPos, L.T("kicked by " + admin, "expulsé par " + admin) + (reason.Length > 0 ? " : " + reason : ""));
                // The kick comes after the journal line, while the peer's fields are still at
                // hand.
                KickPeer(ZNet.instance, victim);
                return L.T(victim.m_playerName + " kicked.", victim.m_playerName + " expulsé.");
            }

            default:
                // Unknown commands get the help text.
                return Commands.Help;
        }

        static bool IsState(string s) => s.Equals("on", StringComparison.OrdinalIgnoreCase) || s.Equals("off", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One RPC carries the action name and its argument as strings, for the receiving client to
    /// interpret.
    /// </summary>
    static void Do(long uid, string action, string arg) => ZRoutedRpc.instance.InvokeRoutedRPC(uid, Net.Do, action, arg);

    /// <summary>
    /// The skill list leaves out None and All.
    /// </summary>
    static string SkillNames =>
        string.Join(", ", Enum.GetValues(typeof(Skills.SkillType)).Cast<Skills.SkillType>()
            .Where(s => s != Skills.SkillType.None && s != Skills.SkillType.All).Select(s => s.ToString()).Distinct());

    static string ServerName => L.T("server", "serveur");

    // ------------------------------------------------------- inbox -------

    static string inboxDir;
    /// <summary>
    /// The folder is created on first access, next to the config files.
    /// </summary>
    static string InboxDir { get { if (inboxDir == null) { inboxDir = Path.Combine(Paths.ConfigPath, "emeraude-admin"); Directory.CreateDirectory(inboxDir); } return inboxDir; } }
    static string CommandsPath => Path.Combine(InboxDir, "commands.txt");
    static string RepliesPath => Path.Combine(InboxDir, "replies.log");
    static float nextInbox;

    static string Now => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    /// <summary>
    /// This is true only on a dedicated server when the sender is the server's own uid, which is
    /// how CheckInbox calls Run.
    /// </summary>
    static bool FromServerFile(long sender) => ZNet.instance.IsDedicated() && sender == ZNet.GetUID();

    /// <summary>
    /// Commands read out of a text file, for the tools no character runs from.
    /// Each line is answered in replies.log.
    /// </summary>
    static void CheckInbox()
    {
        // Polling happens every InboxEvery seconds. A missing or empty file ends the round.
        if (Time.time < nextInbox) return;
        nextInbox = Time.time + InboxEvery;
        if (!File.Exists(CommandsPath) || new FileInfo(CommandsPath).Length == 0) return;

        string running = CommandsPath + ".running";
        string[] lines;
        try
        {
            // take it first, so lines typed while we read go to the next round instead of being lost
            File.Delete(running);
            // Renaming takes the whole file, so lines written to commands.txt from now on land in
            // a new file and wait for the next round.
            File.Move(CommandsPath, running);
            lines = File.ReadAllLines(running, Utf8);
            File.Delete(running);
        }
        catch (Exception e)
        {
            // On failure the round is dropped. Whatever is still in commands.txt is tried again at
            // the next poll.
            Debug.LogWarning("[Emeraude Admin] cannot read " + CommandsPath + ": " + e.Message);
            return;
        }

        foreach (string raw in lines)
        {
            string cmd = raw.Trim();
            // The chat prefix is optional here. Blank lines and lines starting with # are skipped.
            if (cmd.StartsWith(Commands.Prefix, StringComparison.OrdinalIgnoreCase)) cmd = cmd.Substring(Commands.Prefix.Length);
            if (cmd.Length == 0 || cmd.StartsWith("#")) continue;

            Write("admin.log", ServerName + " : " + cmd);
            string response;
            // Each line runs as the server, using its own uid. An exception becomes an error
            // reply, so the remaining lines still run.
            try { response = Run(cmd.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), ServerName, ZNet.GetUID()); }
            catch (Exception e) { response = L.T("Error: ", "Erreur : ") + e.Message; }

            // Every line of the reply is indented by four spaces under the command that produced
            // it.
            string indented = string.Join("\n", response.Split('\n').Select(l => "    " + l));
            try { File.AppendAllText(RepliesPath, Now + " | " + cmd + "\n" + indented + "\n", Utf8); }
            catch (Exception e) { Debug.LogWarning("[Emeraude Admin] cannot write " + RepliesPath + ": " + e.Message); }
            Debug.Log("[Emeraude Admin] " + cmd + " -> " + response);
        }
    }

    // ----------------------------------------- deferred gives ------------
    // a give to a player who is not online waits in a file until their next spawn.

    static string PendingPath => Path.Combine(InboxDir, "pending-gives.tsv");

    /// <summary>Players who played on this server even once: their journal file says so.</summary>
    static List<string> KnownPlayers() =>
        Directory.GetFiles(Dir, "*.log")
            .Select(f => Path.GetFileName(f))
            // neither admin.log nor the archived saves of a character
            .Where(f => f != "admin.log" && f.Count(c => c == '.') == 1 && f.LastIndexOf('_') > 0)
            .Select(f => f.Substring(0, f.LastIndexOf('_')))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Matching a player who is not there: exact name first, then the beginning of the name.</summary>
    static string FindAbsent(string name, out string error)
    {
        List<string> names = KnownPlayers();
        // Known names come from file names, which were cleaned, so the argument is cleaned the
        // same way. An exact match comes first, then a beginning.
        string target = Clean(name);
        List<string> found = names.Where(n => n.Equals(target, StringComparison.OrdinalIgnoreCase)).ToList();
        if (found.Count == 0) found = names.Where(n => n.StartsWith(target, StringComparison.OrdinalIgnoreCase)).ToList();
        error = found.Count == 1 ? null
            : (found.Count == 0
                ? L.T("Player \"" + name + "\" is not online and has never played on this server.", "Joueur « " + name + " » ni en ligne ni jamais venu sur ce serveur.")
                : L.T("\"" + name + "\" is ambiguous: ", "« " + name + " » est ambigu : ") + string.Join(", ", found));
        // A name is returned only when exactly one known player matches.
        return found.Count == 1 ? found[0] : null;
    }

    /// <summary>
    /// One tab-separated line per give: time, cleaned player name, prefab, amount, quality, admin.
    /// </summary>
    static void QueueGive(string player, string prefab, int amount, int quality, string admin) =>
        File.AppendAllText(PendingPath, string.Join(Tab, Now, player, prefab, amount, quality, admin) + "\n", Utf8);

    static bool ParsePending(string line, out string[] fields)
    {
        fields = line.Split(Tab);
        // A line is valid only with six fields and integer amount and quality, and DeliverPending
        // relies on this before calling int.Parse.
        return fields.Length == 6 && int.TryParse(fields[3], out _) && int.TryParse(fields[4], out _);
    }

    /// <summary>What an administrator meant to hand over to the player now logging in.</summary>
    static void DeliverPending(long uid, ZNetPeer peer, string name, Vector3 pos)
    {
        if (!File.Exists(PendingPath)) return;
        // Entries were queued under the cleaned name, so the spawning name is cleaned before
        // comparing.
        string me = Clean(name);
        List<string> entries;
        try { entries = File.ReadAllLines(PendingPath, Utf8).Where(l => l.Length > 0).ToList(); }
        catch (Exception e) { Debug.LogWarning("[Emeraude Admin] cannot read " + PendingPath + ": " + e.Message); return; }

        List<string> due = entries
            .Where(l => ParsePending(l, out string[] f) && f[1].Equals(me, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (due.Count == 0) return;
        // The remaining lines are written back before anything is sent. If the rewrite fails
        // nothing is delivered, and the entries stay queued.
        try { File.WriteAllLines(PendingPath, entries.Where(l => !due.Contains(l)), Utf8); }
        catch (Exception e) { Debug.LogWarning("[Emeraude Admin] cannot write " + PendingPath + ": " + e.Message); return; }

        foreach (string l in due)
        {
            ParsePending(l, out string[] g);
            int amount = int.Parse(g[3]), quality = int.Parse(g[4]);
            // Each queued give is sent with its stored prefab, amount and quality.
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, Net.Give, g[2], amount, quality);
            Journal(peer, name, pos, L.T($"receives from {g[5]} (waiting since {g[0]}): {amount} {g[2]}", $"reçoit de {g[5]} (en attente depuis le {g[0]}) : {amount} {g[2]}") + (quality > 1 ? L.T(" (quality " + quality + ")", " (qualité " + quality + ")") : ""));
        }
    }

    /// <summary>adm:pending [clear &lt;player&gt;].</summary>
    static string Pending(string[] a)
    {
        List<string> entries = File.Exists(PendingPath) ? File.ReadAllLines(PendingPath, Utf8).Where(l => l.Length > 0).ToList() : new List<string>();
        // Lines that do not parse are left out of the listing and out of clear, but clear writes
        // them back to the file.
        List<(string line, bool ok, string[] f)> parsed = entries.Select(l => (line: l, ok: ParsePending(l, out string[] f), f)).Where(t => t.ok).ToList();

        if (a.Length >= 3 && a[1].Equals("clear", StringComparison.OrdinalIgnoreCase))
        {
            // The name is cleaned and matched exactly, with no beginning match, so clear needs the
            // full name as queued.
            string target = Clean(a[2]);
            List<string> cancelled = parsed.Where(t => t.f[1].Equals(target, StringComparison.OrdinalIgnoreCase)).Select(t => t.line).ToList();
            if (cancelled.Count == 0) return L.T("Nothing waiting for \"" + a[2] + "\".", "Rien en attente pour « " + a[2] + " ».");
            File.WriteAllLines(PendingPath, entries.Where(l => !cancelled.Contains(l)), Utf8);
            return L.T($"{cancelled.Count} pending give(s) for {a[2]} cancelled.", $"{cancelled.Count} don(s) en attente pour {a[2]} annulé(s).");
        }
        if (a.Length > 1) return L.T("Usage: adm:pending  or  adm:pending clear <player>", "Usage : adm:attente  ou  adm:attente clear <joueur>");
        if (parsed.Count == 0) return L.T("No pending give.", "Aucun don en attente.");

        // Gives are grouped by player, and quality is shown only when it is not 1: "Bob: 20 Wood,
        // 1 SwordIron*3".
        return string.Join("\n", parsed.GroupBy(t => t.f[1], StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Key + L.T(": ", " : ") + string.Join(", ", g.Select(t => t.f[3] + " " + t.f[2] + (t.f[4] != "1" ? "*" + t.f[4] : "")))));
    }
}
