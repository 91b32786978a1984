/*
 * Registers the admin console commands, all starting with "adm:", under their English name and,
 * when there is one, a French alias. Typing one only checks that the game is connected, then sends
 * the English name followed by the typed arguments to the server through the Admin route, where
 * the command is carried out. Canonical turns a French or English name into the English one; an
 * unknown name comes back unchanged because the default tuple's En is null. Help builds the
 * command list in the chosen language from the same table.
 */
using System.Linq;

namespace EmeraudeAdmin;

/// <summary>
/// The commands admins type in the game's console ("adm:players"). Each one sends the command line,
/// with its English name, to the server. Most of them also have a French name.
/// </summary>
internal static class Commands
{
    /// <summary>
    /// Used both for the registered command names and for the help lines.
    /// </summary>
    public const string Prefix = "adm:";

    /// <summary>The English name of whatever was typed.</summary>
    public static string Canonical(string cmd)
        => All.FirstOrDefault(c => c.En == cmd || c.Fr == cmd).En ?? cmd;

    /// <summary>
    /// Each entry is the English name, the French alias (null when there is none), and the help in
    /// both languages. The order of the entries is the order of the help list.
    /// </summary>
    public static readonly (string En, string Fr, string HelpEn, string HelpFr)[] All =
    {
        ("players",   "joueurs",       "lists the players in game and their positions", "liste les joueurs en jeu et leur position"),
        ("pos",       null,            "<player> : position of a player", "<joueur> : position d'un joueur"),
        ("inv",       null,            "<player> : inventory of a player (as known by the server)", "<joueur> : inventaire d'un joueur (connu du serveur)"),
        ("tp",        null,            "<player> <player>  or  <player> <x> <z> : teleports a player", "<joueur> <joueur>  ou  <joueur> <x> <z> : téléporte un joueur"),
        ("give",      null,            "<player> <item> [amount] [quality] : gives an item (English prefab name); kept until their next spawn if the player is offline", "<joueur> <objet> [quantité] [qualité] : donne un objet (nom anglais du prefab) ; gardé jusqu'à sa prochaine apparition si le joueur est absent"),
        ("pending",   "attente",       "[clear <player>] : gives waiting for offline players, or cancels a player's", "[clear <joueur>] : dons en attente pour des joueurs absents, ou annule ceux d'un joueur"),
        ("portal",    "portail",       "<player> <portal name>  or  no argument : teleports a player to a portal, or lists the portals", "<joueur> <nom du portail>  ou  sans argument : téléporte un joueur sur un portail, ou liste les portails"),
        ("take",      "retirer",       "<player> <item> [amount] : removes an item from a player's inventory", "<joueur> <objet> [quantité] : retire un objet de l'inventaire d'un joueur"),
        ("skill",     "competence",    "<player> <skill> <level> : sets a skill level (0 to 100)", "<joueur> <compétence> <niveau> : règle le niveau d'une compétence (0 à 100)"),
        ("heal",      "soigner",       "<player> : full health, stamina and eitr, removes burning, poison, wet, cold…", "<joueur> : vie, endurance et eitr au maximum, retire brûlure, poison, mouillé, froid…"),
        ("repair",    "reparer",       "<player> : repairs all the player's items", "<joueur> : répare tous les objets du joueur"),
        ("god",       "dieu",          "[player] [on|off] : invincible mode (yourself by default), kept after death and reconnection until off", "[joueur] [on|off] : mode invincible (toi par défaut), gardé après une mort ou une reconnexion jusqu'à off"),
        ("ghost",     "fantome",       "[player] [on|off] : monsters ignore the player (yourself by default), kept like god", "[joueur] [on|off] : les monstres ignorent le joueur (toi par défaut), gardé comme dieu"),
        ("fly",       "vol",           "[player] [on|off] : fly mode, jump to go up, crouch to go down (yourself by default)", "[joueur] [on|off] : mode vol, saut pour monter, accroupi pour descendre (toi par défaut)"),
        ("damage",    "degats",        "[player] <multiplier> : multiplies the damage the player deals, 1 = normal (yourself by default, until the game is closed)", "[joueur] <multiplicateur> : multiplie les dégâts infligés par le joueur, 1 = normal (toi par défaut, jusqu'à la fermeture du jeu)"),
        ("tomb",      "tombe",         "<player> [number] : lists the player's tombstones, or teleports the player to one", "<joueur> [numéro] : liste les tombes du joueur, ou le téléporte sur l'une d'elles"),
        ("journal",   null,            "<player> [lines] : last lines of a player's journal (20 by default)", "<joueur> [lignes] : dernières lignes du journal d'un joueur (20 par défaut)"),
        ("ores",      "minerais",      "[player] : ore leaderboard, or a player's details (Emeraude Minerais)", "[joueur] : classement des minerais, ou le détail d'un joueur (Emeraude Minerais)"),
        ("say",       "dire",          "<message> : shows a message in the middle of every player's screen", "<message> : affiche un message au centre de l'écran de tous les joueurs"),
        ("day",       "jour",          ": skips to the morning", ": passe au matin"),
        ("night",     "nuit",          ": skips to the evening", ": passe au soir"),
        ("raid",      null,            "<player> [raid]  or  stop : starts a raid near a player (no raid name: lists them), or stops the current one", "<joueur> [raid]  ou  stop : lance un raid près d'un joueur (sans nom : la liste), ou arrête celui en cours"),
        ("kick",      "expulser",      "<player> [reason] : kicks a player out of the server", "<joueur> [raison] : expulse un joueur du serveur"),
        ("help",      "aide",          ": lists the commands", ": liste des commandes"),
    };

    /// <summary>
    /// The French name is shown only when French is selected and an alias exists: "  adm:joueurs …"
    /// but "  adm:pos …".
    /// </summary>
    public static string Help =>
        L.T("Admin commands:", "Commandes admin :") + "\n" +
        string.Join("\n", All.Select(c => "  " + Prefix + (L.Fr && c.Fr != null ? c.Fr : c.En) + " " + L.T(c.HelpEn, c.HelpFr)));

    /// <summary>
    /// Called by TerminalPatch after the terminal is set up, and by Plugin.Awake when the terminal
    /// was already set up.
    /// </summary>
    public static void Register()
    {
        foreach ((string en, string fr, string helpEn, string helpFr) in All)
        {
            // One delegate is shared by both aliases, so either name sends the English one.
            Terminal.ConsoleEvent action = args =>
            {
                // Without a connection there is no route to send on, so only a message is shown.
                if (ZRoutedRpc.instance == null || ZNet.instance == null)
                {
                    args.Context?.AddString(L.T("Connect to the server first.", "Connecte-toi d'abord au serveur."));
                    return;
                }
                // Args[0] is the typed command itself: "adm:dieu Bob on" sends "god Bob on".
                string line = en + (args.Args.Length > 1 ? " " + string.Join(" ", args.Args.Skip(1)) : "");
                ZRoutedRpc.instance.InvokeRoutedRPC(Net.Admin, line);
            };
            // The language of the help is fixed when the command is registered.
            string help = L.T(helpEn, helpFr) + " (admins, Emeraude Admin)";
            new Terminal.ConsoleCommand(Prefix + en, help, action);
            // The French alias is registered only when the table gives one.
            if (fr != null) new Terminal.ConsoleCommand(Prefix + fr, help, action);
        }
    }
}
