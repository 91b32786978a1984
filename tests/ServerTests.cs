/*
 * Starts a real dedicated server or listen host and player processes, and types commands into the
 * clients or drops them into the server's commands file. Results are read back from client output
 * and from the journal, admin and replies files the server writes. Waiting on a file line before
 * the next step is what keeps the steps in order across processes.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace EmeraudeAdmin.Tests;

/// <summary>A dedicated server and players in processes of their own, as the README starts them.</summary>
public class ServerTests
{
    const string BobJournal = "BepInEx/config/journal/Bob_acc-bob.log";

    [Fact]
    public void AdminCommandsTypedByAPlayerActOnTheOthersAndAreJournaled()
    {
        using Players game = new();
        GameProcess server = game.Server("acc-alice");
        GameProcess bob = game.Join("Bob", "acc-bob");
        GameProcess alice = game.Join("Alice", "acc-alice");
        server.WaitFile(BobJournal, "| spawned with: empty");
        server.WaitFile(BobJournal, "| connected");

        alice.Type("adm:joueurs");
        alice.Expect("[Emeraude Admin] ");
        alice.Expect("(0, 30, 0)");
        alice.Type("adm:tp Bob 100 200");
        bob.Expect("Teleported to (100.00, 30.00, 200.00).");
        Thread.Sleep(500); // the server hears of a new position a frame later
        alice.Type("adm:pos Bob");
        alice.Expect("[Emeraude Admin] Bob is at (100, 30, 200)");
        alice.Type("adm:tp Alice Bob");
        // Arriving at a player puts Alice +1.5 on x and +0.5 on y from Bob's (100, 30, 200).
        alice.Expect("Teleported to (101.50, 30.50, 200.00).");
        alice.Type("adm:say hello everyone");
        bob.Expect("[screen] hello everyone");
        alice.Type("adm:journal Bob 1");
        alice.Expect("Bob_acc-bob.log :");
        alice.Expect("teleported by Alice to (100, 200)");

        // Bob is not in adminlist.txt.
        bob.Type("adm:players");
        bob.Expect("[Emeraude Admin] You are not an admin of this server (adminlist.txt).");
        // The refusal is logged with Bob's account, in the same file as Alice's accepted tp.
        string admin = server.WaitFile("BepInEx/config/journal/admin.log", "REFUSED Bob (acc-bob) : players");
        Assert.Contains("Alice : tp Bob 100 200", admin);

        alice.Type("adm:kick Bob cheating");
        bob.Expect("[screen] Kicked: cheating");
        Assert.True(bob.Exited());
        // The leaving inventory is waited on first; the kick reason and the disconnection are then
        // expected in the same journal.
        string journal = server.WaitFile(BobJournal, "| inventory when leaving: empty");
        Assert.Contains("| kicked by Alice : cheating", journal);
        Assert.Contains("| disconnected", journal);
        alice.Type("adm:players");
        // After the tp, Alice stands at 101.5, 30.5, 200, shown as (102, 31, 200): halves round
        // up, not to even.
        alice.Expect("[Emeraude Admin] Alice (102, 31, 200)");
    }

    [Fact]
    public void TheCommandsFileRunsOnTheDedicatedServerAndAnswersInRepliesLog()
    {
        using Players game = new();
        GameProcess server = game.Server();
        Directory.CreateDirectory(Path.Combine(server.Dir, "BepInEx/config/emeraude-minerais"));
        File.WriteAllLines(Path.Combine(server.Dir, "BepInEx/config/emeraude-minerais/classement.tsv"),
            new[] { "id\tname\tstat\titem\tcount", "1\tAlice\tmined\tCopperOre\t12", "2\tBob\tmined\tTinOre\t30", "2\tBob\tbad row" });
        Directory.CreateDirectory(Path.Combine(server.Dir, "BepInEx/config/emeraude-admin"));
        // The reply to adm:players is filed under "players", so the prefix is dropped before the
        // command runs.
        File.WriteAllText(Path.Combine(server.Dir, "BepInEx/config/emeraude-admin/commands.txt"), "# a comment\nadm:players\ngod on\nores\n");
        string replies = server.WaitFile("BepInEx/config/emeraude-admin/replies.log", "| ores");
        Assert.Contains("| players\n    Nobody in game.", replies);
        // Sent from the server, "god on" names no player, so the reply is the usage asking for
        // one.
        Assert.Contains("| god on\n    From the server, name a player: god <player> [on|off]", replies);
        // The ranking goes by count, highest first: Bob 30 above Alice 12.
        Assert.Contains("Ore mined :\n      1. Bob 30\n      2. Alice 12", replies);
        // Once the file has run, it is gone, and admin.log records the commands under "server".
        Assert.False(File.Exists(Path.Combine(server.Dir, "BepInEx/config/emeraude-admin/commands.txt")));
        Assert.Contains("server : god on", server.File("BepInEx/config/journal/admin.log"));
    }

    [Fact]
    public void TheListenHostIsAdminAndCannotBeKicked()
    {
        using Players game = new();
        GameProcess alice = game.Host("Alice");
        GameProcess bob = game.Join("Bob", "acc-bob");
        // The host loads in English, yet the French names adm:aide and adm:expulser still work and
        // answer in English.
        Assert.True(alice.Printed("Emeraude Admin 1.5.0 loaded (English)"));
        alice.Type("adm:aide");
        alice.Expect("[Emeraude Admin] Admin commands:");
        alice.Expect("  adm:kick <player> [reason] : kicks a player out of the server");
        alice.Type("adm:expulser Alice");
        alice.Expect("[Emeraude Admin] The host can't be kicked.");
        bob.Type("adm:pos Alice");
        bob.Expect("You are not an admin of this server (adminlist.txt).");
        bob.Type("quit");
        Assert.True(bob.Exited());
        // On a listen host the journals are in the host's own folder, so Alice's process is the
        // one to wait on.
        alice.WaitFile(BobJournal, "| disconnected");
    }
}
