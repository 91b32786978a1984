/*
 * Runs the longer admin commands that Run hands over: portal and tombstone teleports, journal
 * tails, ore tallies, time skips and raids. Each one takes the split command line, with the
 * command word in a[0], and returns a bilingual reply built with L.T. A command that acts on a
 * player first resolves that player with Find. It then sends a routed RPC to that player's client
 * and writes the act into the player's journal with Journal. Portal and tombstone lists come from
 * the world's zdos, and journals and the ore table are read from disk on every call, with nothing
 * cached between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EmeraudeAdmin;

// The longer command implementations.
internal static partial class Server
{
    /// <summary>Lists the portals, or sends a player to the portal of a name.</summary>
    static string Portal(string[] a, string admin)
    {
        // Only valid, non-null zdos are kept, so the later calls to Tag and GetPosition work on
        // live portals.
        List<ZDO> portals = ZDOMan.instance.GetPortalList().Where(z => z != null && z.IsValid()).ToList();
        // With fewer than three words (command, player, portal name), the command lists every
        // portal instead of teleporting.
        if (a.Length < 3)
        {
            if (portals.Count == 0) return L.T("No portal.", "Aucun portail.");
            // The list is sorted by tag, and portals with an empty tag show as "(no name)"
            // followed by their position.
            return L.T("Usage: adm:portal <player> <portal name>. Portals:\n", "Usage : adm:portal <joueur> <nom du portail>. Portails :\n") + string.Join("\n", portals.OrderBy(Tag).Select(z => "  " + (Tag(z).Length > 0 ? Tag(z) : L.T("(no name)", "(sans nom)")) + " " + Net.Pos(z.GetPosition())));
        }
        ZNetPeer who = Find(a[1], out string error);
        if (who == null) return error;
        // The portal name can hold spaces: every word after the player is joined back with single
        // spaces, and runs of spaces are already collapsed by the split in Run.
        string name = string.Join(" ", a.Skip(2));
        // An exact tag match wins, and only when none exists does a substring match apply.
        // Searching "ho" among the tags Home, Home and Hollow finds nothing exact, so the
        // substring pass gives both names.
        List<ZDO> matching = portals.Where(z => Tag(z).Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matching.Count == 0)
            matching = portals.Where(z => Tag(z).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        // Tags are made distinct without regard to case, so several portals sharing one tag count
        // as a single name. In the example above the keys are Home and Hollow, so the command
        // answers that the name is ambiguous.
        List<string> keys = matching.Select(Tag).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (keys.Count == 0) return L.T("No portal named \"" + name + "\". adm:portal lists them.", "Aucun portail « " + name + " ». adm:portail les liste.");
        if (keys.Count > 1) return L.T("\"" + name + "\" is ambiguous: ", "« " + name + " » est ambigu : ") + string.Join(", ", keys);
        // Among the portals with the chosen tag, the one farthest from the player's position is
        // taken. For a pair, that is the end away from the player.
        ZDO portal = matching.OrderByDescending(z => Vector3.Distance(z.GetPosition(), who.m_refPos)).First();
        // The destination is 2.5 units out along the portal's facing direction and 0.5 up, so the
        // player does not land inside the portal.
        Vector3 anchor = portal.GetPosition() + portal.GetRotation() * Vector3.forward * 2.5f + Vector3.up * 0.5f;
        // The final true is the same flag that the tp command passes as onGround when the
        // destination is another player.
        ZRoutedRpc.instance.InvokeRoutedRPC(who.m_uid, Net.Teleport, anchor, true);
        string place = L.T("portal " + keys[0] + " " + Net.Pos(portal.GetPosition()), "portail " + keys[0] + " " + Net.Pos(portal.GetPosition()));
        // The journal records the player's position before the teleport, not the destination.
        Journal(who, who.m_playerName, who.m_refPos, L.T("teleported by " + admin + " to " + place, "téléporté par " + admin + " vers " + place));
        return who.m_playerName + L.T(" teleported to " + place + ".", " téléporté vers " + place + ".");
    }

    /// <summary>Lists a player's tombstones, or teleports the player to one of them.</summary>
    static string Tomb(string[] a, string admin)
    {
        // The player argument is required. Without a number the command lists tombstones, and with
        // one it teleports.
        if (a.Length < 2) return L.T("Usage: adm:tomb <player> [number]", "Usage : adm:tomb <joueur> [numéro]");
        // The whole world is scanned for tombstone zdos on every call.
        List<ZDO> tombs = AllZdos("Player_tombstone");
        // The owner name is matched exactly first, then by beginning. A beginning match can gather
        // the tombstones of several owners.
        List<ZDO> mine = tombs.Where(z => OwnerName(z).Equals(a[1], StringComparison.OrdinalIgnoreCase)).ToList();
        if (mine.Count == 0) mine = tombs.Where(z => OwnerName(z).StartsWith(a[1], StringComparison.OrdinalIgnoreCase)).ToList();
        // Tombstones are ordered by owner, then by zdo id, so the same set of tombstones always
        // gets the same numbers in the list and in the teleport call.
        mine = mine.OrderBy(OwnerName).ThenBy(z => z.m_uid.ID).ToList();
        if (mine.Count == 0) return L.T("No tombstone for \"" + a[1] + "\".", "Aucune tombe pour « " + a[1] + " ».");
        if (a.Length < 3)
            return string.Join("\n", mine.Select((z, i) => $"  {i + 1}. {OwnerName(z)} {Net.Pos(z.GetPosition())}"))
                + L.T("\nadm:tomb " + a[1] + " <number> teleports the player there.", "\nadm:tombe " + a[1] + " <numéro> l'y téléporte.");
        // The number is 1-based, as shown in the list. With three tombstones, only 1, 2 and 3 are
        // accepted.
        if (!int.TryParse(a[2], out int index) || index < 1 || index > mine.Count)
            return L.T($"Invalid number (1 to {mine.Count}).", $"Numéro invalide (1 à {mine.Count}).");
        // The player is resolved only after the number passes, and separately from the tombstone
        // owner match.
        ZNetPeer who = Find(a[1], out string error);
        if (who == null) return error;
        // The list is 1-based but indexing is 0-based: number 2 selects mine[1].
        ZDO tomb = mine[index - 1];
        // beside the tombstone, a little to one side
        ZRoutedRpc.instance.InvokeRoutedRPC(who.m_uid, Net.Teleport, tomb.GetPosition() + new Vector3(1.5f, 0.5f, 0), true);
        string place = L.T("tombstone ", "tombe ") + Net.Pos(tomb.GetPosition());
        Journal(who, who.m_playerName, who.m_refPos, L.T("teleported by " + admin + " to " + place, "téléporté par " + admin + " vers " + place));
        return who.m_playerName + L.T(" teleported to " + place + ".", " téléporté vers " + place + ".");
    }

    /// <summary>The last lines of a player's journal.</summary>
    static string JournalTail(string[] a)
    {
        // The player argument is required. The optional line count defaults to 20.
        if (a.Length < 2) return L.T("Usage: adm:journal <player> [lines]", "Usage : adm:journal <joueur> [lignes]");
        int lines = 20;
        // TryParse writes lines even when it fails, but any value outside 1 to 100 returns the
        // error before it is used.
        if (a.Length > 2 && (!int.TryParse(a[2], out lines) || lines < 1 || lines > 100))
            return L.T("Invalid number of lines (1 to 100).", "Nombre de lignes invalide (1 à 100).");

        // the current journals: neither admin.log nor the saves archived by Rotate
        List<string> files =
            Directory.GetFiles(Dir, "*.log").Select(Path.GetFileName)
                .Where(f => f != "admin.log" && f.Count(c => c == '.') == 1 && f.LastIndexOf('_') > 0).ToList();
        // Journal file names were built from cleaned names, so the search term is cleaned the same
        // way: "Jo é" becomes "Jo__".
        string target = Clean(a[1]);
        // An exact player match comes first, then a beginning match. PlayerOf drops everything
        // from the last underscore on, which is the account id.
        List<string> matching = files.Where(f => PlayerOf(f).Equals(target, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matching.Count == 0) matching = files.Where(f => PlayerOf(f).StartsWith(target, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matching.Count == 0) return L.T("No journal for \"" + a[1] + "\".", "Aucun journal pour « " + a[1] + " ».");

        // the most recently written, when several match
        string file = matching.OrderByDescending(f => File.GetLastWriteTime(Path.Combine(Dir, f))).First();
        string[] all = File.ReadAllLines(Path.Combine(Dir, file), Utf8);
        // Only the last lines are kept. A 5-line file asked for 20 lines shows all 5.
        return file + " :\n" + string.Join("\n", all.Skip(Math.Max(0, all.Length - lines)));
    }

    /// <summary>The ore journal, from the plugin that keeps it.</summary>
    static string Ores(string[] a)
    {
        string file = Path.Combine(Paths.ConfigPath, "emeraude-minerais", "classement.tsv");
        // The table belongs to another plugin's config folder. When the file is absent the command
        // says so instead of failing.
        if (!File.Exists(file)) return L.T("No ore count yet (Emeraude Minerais not installed, or nothing mined yet).", "Aucun compte de minerais (Emeraude Minerais absent, ou rien de miné).");
        // The header row is skipped. Only rows with exactly five tab-separated columns and a whole
        // number in the fifth are kept, and the later long.Parse calls rely on that filter.
        List<string[]> rows = File.ReadAllLines(file, Utf8).Skip(1)
            .Select(l => l.Split(Tab)).Where(c => c.Length == 5 && long.TryParse(c[4], out _)).ToList();
        (string Stat, string Label)[] stats =
        {
            ("mined", L.T("Ore mined", "Minerai récolté")), ("ore", L.T("Ore smelted", "Minerai mis au four")),
            ("produced", L.T("Bars produced", "Barres produites")), ("used", L.T("Bars used", "Barres utilisées")),
        };

        // no player named: the top five of each
        if (a.Length < 2)
        {
            System.Text.StringBuilder text = new();
            foreach ((string stat, string label) in stats)
            {
                // For each stat, rows are grouped by the first column and their fifth columns
                // summed. The name shown is the second column of the group's last row, and the
                // five largest totals are kept in descending order.
                List<(string Name, long Bars)> top = rows.Where(c => c[2] == stat)
                    .GroupBy(c => c[0]).Select(g => (Name: g.Last()[1], Bars: g.Sum(c => long.Parse(c[4]))))
                    .OrderByDescending(t => t.Bars).Take(5).ToList();
                text.Append(label).Append(" :");
                // A stat with no rows prints " nobody" right after its label.
                text.Append(top.Count == 0 ? L.T(" nobody", " personne") : "").Append("\n");
                for (int i = 0; i < top.Count; i++) text.Append($"  {i + 1}. {top[i].Name} {top[i].Bars}\n");
            }
            // TrimEnd removes the newline left after the last line.
            return text.ToString().TrimEnd();
        }

        // The player is matched on the second column, exactly first and then by beginning.
        List<string[]> player = rows.Where(c => c[1].Equals(a[1], StringComparison.OrdinalIgnoreCase)).ToList();
        if (player.Count == 0) player = rows.Where(c => c[1].StartsWith(a[1], StringComparison.OrdinalIgnoreCase)).ToList();
        if (player.Count == 0) return L.T("Nothing counted for \"" + a[1] + "\".", "Rien de compté pour « " + a[1] + " ».");

        System.Text.StringBuilder sb = new();
        // The output has one block per first-column value, headed by the name from its last row.
        foreach (var g in player.GroupBy(c => c[0]))
        {
            sb.Append(g.Last()[1]).Append("\n");
            foreach ((string stat, string label) in stats)
            {
                List<string[]> mine = g.Where(c => c[2] == stat).ToList();
                // Each stat with rows gets a line with its total, then every row's fourth and
                // fifth columns. Two rows with 10 and 5 give a total of 15, followed by both
                // parts.
                if (mine.Count > 0) sb.Append($"  {label} : {mine.Sum(c => long.Parse(c[4]))} ({string.Join(", ", mine.Select(c => c[3] + " " + c[4]))})\n");
            }
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>Skips time to the next morning or the next evening.</summary>
    static string SkipTime(bool night)
    {
        EnvMan env = EnvMan.instance;
        if (env == null) return L.T("No environment on this server.", "Pas d'environnement sur ce serveur.");
        // A skip already under way is not restarted or redirected.
        if (env.IsTimeSkipping()) return L.T("Time is already skipping.", "Le temps défile déjà.");

        double now = ZNet.instance.GetTimeSeconds();
        double day = env.m_dayLengthSec;
        // start is the beginning of the current day cycle, and fraction is how far into it the
        // current time is, from 0 up to 1.
        double start = Math.Floor(now / day) * day;
        double fraction = (now - start) / day;
        // Day is the middle of the cycle, a fraction from 0.15 up to 0.85; outside that span the
        // code answers "already night". With m_dayLengthSec = 1800 and now = 4500: start =
        // 3600 and fraction = 0.5.
        bool isDay = fraction is >= 0.15 and < 0.85;
        // The request is refused when the world is already in the asked state: night asked outside
        // the day span, or day asked inside it.
        if (night == !isDay)
            return night ? L.T("It is already night.", "Il fait déjà nuit.") : L.T("It is already day.", "Il fait déjà jour.");

        if (!night)
        {
            env.SkipToMorning();
            return L.T("Skipping to the morning.", "Passage au matin.");
        }
        // the game has no skip to the evening: set its skip fields by hand
        double target = start + day * 0.86;
        Traverse.Create(env).Field("m_skipToTime").SetValue(target);
        // The speed is the remaining gap divided by 12. From now = 4500 that is 648 / 12 = 54.
        Traverse.Create(env).Field("m_timeSkipSpeed").SetValue((target - now) / 12);
        // The skip flag is set last, after the target and the speed are in place.
        Traverse.Create(env).Field("m_skipTime").SetValue(true);
        return L.T("Skipping to the evening.", "Passage au soir.");
    }

    /// <summary>Starts a random event near a player, or stops the running one.</summary>
    static string Raid(string[] a, string admin)
    {
        RandEventSystem events = RandEventSystem.instance;
        if (events == null) return L.T("No event system on this server.", "Pas de système d'événements sur ce serveur.");
        // "stop" in place of a player ends the running event.
        if (a.Length >= 2 && a[1].Equals("stop", StringComparison.OrdinalIgnoreCase))
        {
            // The active event is read before the reset, so its name can still be reported.
            RandomEvent running = events.GetActiveEvent();
            events.ResetRandomEvent();
            return running != null ? L.T("Raid " + running.m_name + " stopped.", "Raid " + running.m_name + " arrêté.") : L.T("No raid in progress.", "Aucun raid en cours.");
        }
        // Distinct, sorted, non-empty event names are used in the usage text and in the
        // unknown-raid error.
        string names = string.Join(", ", events.m_events.Select(e => e.m_name).Where(n => !string.IsNullOrEmpty(n)).Distinct().OrderBy(n => n));
        if (a.Length < 3) return L.T("Usage: adm:raid <player> <raid>  or  adm:raid stop. Raids: ", "Usage : adm:raid <joueur> <raid>  ou  adm:raid stop. Raids : ") + names;
        ZNetPeer target = Find(a[1], out string error);
        if (target == null) return error;
        // The raid name is matched exactly but without regard to case. The event's own spelling of
        // m_name is used from here on.
        RandomEvent evt = events.m_events.FirstOrDefault(e => e.m_name.Equals(a[2], StringComparison.OrdinalIgnoreCase));
        if (evt == null) return L.T("Unknown raid \"" + a[2] + "\". Raids: ", "Raid « " + a[2] + " » inconnu. Raids : ") + names;
        // The event is placed at the player's last reported position.
        events.SetRandomEventByName(evt.m_name, target.m_refPos);
        Journal(target, target.m_playerName, target.m_refPos, L.T("raid " + evt.m_name + " started on them by " + admin, "raid " + evt.m_name + " lancé sur lui par " + admin));
        return L.T("Raid " + evt.m_name + " started near " + target.m_playerName + ".", "Raid " + evt.m_name + " lancé près de " + target.m_playerName + ".");
    }
}
