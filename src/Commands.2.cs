using System.Linq;

namespace EmeraudeAdmin
{
    // Chaque commande « adm:… » tapée dans la console part telle quelle vers le
    // serveur, qui vérifie lui-même IsAdmin().
    internal static class Commands
    {
        /// <summary>
        /// Console commands look like "adm:joueurs"; the server sees only the text after the
        /// prefix.
        /// </summary>
        public const string Prefix = "adm:";

        public static readonly (string name, string doc)[] All =
        {
            ("joueurs", "liste les joueurs en jeu et leur position"),
            ("pos", "<joueur> : position d'un joueur"),
            ("inv", "<joueur> : inventaire d'un joueur (connu du serveur)"),
            ("tp", "<joueur> <joueur>  ou  <joueur> <x> <z> : téléporte un joueur"),
            ("give", "<joueur> <objet> [quantité] [qualité] : donne un objet (nom anglais du prefab)"),
            ("aide", ": liste des commandes"),
        };

        /// <summary>
        /// Built from All, so adding a command to the table also adds it here.
        /// </summary>
        public static string Help => "Commandes admin :\n" +
                                     string.Join("\n", All.Select(c => $"  {Prefix}{c.name} {c.doc}"));

        public static void Register()
        {
            foreach ((string name, string doc) in All)
            {
                // Each name is captured per iteration, so each command sends its own name.
                new Terminal.ConsoleCommand(Prefix + name, doc + " (admins, Emeraude Admin)", args =>
                {
                    // Without a network there is no server to send to.
                    if (ZRoutedRpc.instance == null || ZNet.instance == null)
                    {
                        args.Context?.AddString("Connecte-toi d'abord au serveur.");
                        return;
                    }

                    // Args[0] is the typed command itself; it is replaced by the bare name and the
                    // rest is joined with single spaces.
                    string line = name + (args.Args.Length > 1 ? " " + string.Join(" ", args.Args.Skip(1)) : "");
                    ZRoutedRpc.instance.InvokeRoutedRPC("EA_Admin", line);
                }, false, false, false, false, false, false, null, false, false, false);
            }
        }
    }
}
