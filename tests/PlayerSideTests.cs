/*
 * Drives a dedicated server and two player processes through the commands that change a character
 * or the world, each test building its own set through Start. Each result is checked on the
 * target's screen, in the admin's reply, or in the target's journal on the server. Start returns
 * only after the server has journaled Bob's connection, so commands aimed at him find him online.
 * The tests also go through the French command names, the ranges the commands refuse, and what
 * lasts through death, reconnection and pending gives.
 */
using System.IO;
using Xunit;

namespace EmeraudeAdmin.Tests;

/// <summary>The commands that act on a player's character and on the world, between a dedicated server and two players.</summary>
public class PlayerSideTests
{
    const string BobJournal = "BepInEx/config/journal/Bob_acc-bob.log";

    static (Players, GameProcess, GameProcess, GameProcess) Start()
    {
        Players game = new();
        GameProcess server = game.Server("acc-alice");
        GameProcess alice = game.Join("Alice", "acc-alice");
        GameProcess bob = game.Join("Bob", "acc-bob");
        server.WaitFile(BobJournal, "| connected");
        return (game, server, alice, bob);
    }

    [Fact]
    public void GiveTakeSkillHealAndRepairChangeTheCharacter()
    {
        var (game, server, alice, bob) = Start();
        using var _ = game;
        alice.Type("adm:give Bob SwordBronze 1 2");
        bob.Expect("[screen] Received: 1 SwordBronze");
        alice.Type("adm:give Bob Wood 1580");
        // Not all of 1580 Wood fits: 30 are dropped and the journal records +1550, and 1550 + 30 =
        // 1580.
        bob.Expect("30 Wood dropped on the ground");
        bob.Expect("[screen] Received: 1580 Wood");
        server.WaitFile(BobJournal, "+1550 Wood");
        // An unknown item name is refused on Alice's side, and so is an amount of 0, one below the
        // range 1 to 9999.
        alice.Type("adm:give Bob Foo");
        alice.Expect("Unknown item \"Foo\"");
        alice.Type("adm:give Bob Wood 0");
        alice.Expect("Invalid amount (1 to 9999).");

        alice.Type("adm:retirer Bob Wood 120");
        bob.Expect("[screen] An admin took: 120 Wood");
        alice.Type("adm:skill Bob Swords 40");
        bob.Expect("[screen] Skill Swords: 40");
        // "All" is not a skill name the command takes, and 101 is one past the top of the 0 to 100
        // range.
        alice.Type("adm:skill Bob All 40");
        alice.Expect("Unknown skill \"All\"");
        alice.Type("adm:skill Bob Swords 101");
        alice.Expect("Invalid level (0 to 100).");

        bob.Type("hurt 30 Burning");
        bob.Type("equip SwordBronze");
        bob.Type("attack");
        bob.Type("attack");
        // The status below expects health 100 - 30 = 70 after the hurt, and a sword at 148/150
        // after two attacks.
        bob.Type("status");
        bob.Expect("Health 70/100, stamina 70/100, eitr 20/50");
        bob.Expect("Effects: Burning");
        bob.Expect("In hand: SwordBronze q2 (148/150)");
        bob.Expect("Inventory: SwordBronze q2 (148/150), Wood x30, Wood x50");
        bob.Expect("Skills: Swords 40");

        // Heal brings all three meters to full and clears Burning; repair brings the sword back to
        // 150/150.
        alice.Type("adm:heal Bob");
        bob.Expect("[screen] Healed by an admin");
        alice.Type("adm:repair Bob");
        bob.Expect("[screen] Items repaired by an admin");
        bob.Type("status");
        bob.Expect("Health 100/100, stamina 100/100, eitr 50/50");
        bob.Expect("Effects: none");
        bob.Expect("In hand: SwordBronze q2 (150/150)");
        Assert.Contains("| items repaired by Alice", server.File(BobJournal));
    }

    [Fact]
    public void ModesAndDamageHoldAsTheyShouldThroughDeathAndReturn()
    {
        var (game, server, alice, bob) = Start();
        using var _ = game;
        alice.Type("adm:dieu Bob on");
        bob.Expect("[screen] God mode: on");
        alice.Type("adm:ghost Bob");
        bob.Expect("[screen] Ghost mode: on");
        alice.Type("adm:fly Bob on");
        bob.Expect("[screen] Fly mode: on");
        bob.Type("hurt 50");
        bob.Expect("No harm done: god mode.");
        // With factor 3, a hit does 15 = 3 × 5, the plain hit seen at the end of this test.
        alice.Type("adm:damage Bob 3");
        bob.Expect("[screen] Damage x3");
        bob.Type("attack");
        bob.Expect("Hit: 15 damage.");
        // A factor of 0 is refused, and the usage text comes back.
        alice.Type("adm:damage Bob 0");
        alice.Expect("Usage: adm:damage [player] <multiplier>, 1 = normal (between 0 and 1000)");

        alice.Type("adm:give Bob Stone 7");
        bob.Expect("[screen] Received: 7 Stone");
        alice.Type("adm:tp Bob 40 50");
        bob.Expect("Teleported to");
        bob.Type("die");
        server.WaitFile(BobJournal, "| DIED, inventory left in the tombstone: Stone ×7");
        // Fly, turned on above, is not among the modes still on after death; the inventory is
        // empty because the Stone is in the tombstone.
        bob.Expect("[screen] God mode, Ghost mode: still on");
        bob.Type("status");
        bob.Expect("Modes: god, ghost");
        bob.Expect("Inventory: empty");

        alice.Type("adm:tombe Bob");
        // Tombstones are listed from 1, and adm:tomb Bob 1 picks the first. Arrival is +1.5 on x
        // and +0.5 on y from it: (40, 30, 50) becomes (41.50, 30.50, 50.00).
        alice.Expect("1. Bob (40, 30, 50)");
        alice.Type("adm:tomb Bob 1");
        bob.Expect("Teleported to (41.50, 30.50, 50.00).");

        // God and ghost come back from the character file; the damage factor ends with the game.
        bob.Type("quit");
        Assert.True(bob.Exited());
        bob = game.Join("Bob", "acc-bob");
        bob.Expect("[screen] God mode, Ghost mode: still on");
        server.WaitFile(BobJournal, "| connected");
        alice.Type("adm:god Bob off");
        bob.Expect("[screen] God mode: off");
        bob.Type("attack");
        bob.Expect("Hit: 5 damage.");
    }

    [Fact]
    public void PortalsRaidsPendingGivesAndSaves()
    {
        var (game, server, alice, bob) = Start();
        using var _ = game;
        bob.Type("portal Home");
        bob.Expect("Portal Home built");
        alice.Type("adm:portal");
        alice.Expect("Home (0, 30, 2)");
        // The lower-case "home" still finds the portal named Home. Arrival at (0.00, 30.50, 4.50)
        // is 0.5 up and 2.5 along z from the portal at (0, 30, 2).
        alice.Type("adm:portail Alice home");
        alice.Expect("Teleported to (0.00, 30.50, 4.50).");
        alice.Type("adm:portal Alice Nowhere");
        alice.Expect("No portal named \"Nowhere\".");

        alice.Type("adm:raid Bob wolves");
        bob.Expect("[screen] Raid wolves at");
        alice.Expect("Raid wolves started near Bob.");
        alice.Type("adm:raid stop");
        alice.Expect("Raid wolves stopped.");
        alice.Type("adm:raid stop");
        alice.Expect("No raid in progress.");

        // KeptSaves = 3: each save moves the journal one archive on, the fourth drops the oldest.
        for (int i = 0; i < 4; i++)
        {
            bob.Type("save");
            bob.Expect("Character Bob saved.");
        }
        // Finding archive 3 and no archive 4 checks both ends of the three kept.
        server.WaitFile("BepInEx/config/journal/Bob_acc-bob.3.log", "| character saved, inventory: empty");
        Assert.False(File.Exists(Path.Combine(server.Dir, "BepInEx/config/journal/Bob_acc-bob.4.log")));

        bob.Type("quit");
        Assert.True(bob.Exited());
        // Carol joins once and quits, so she is offline when the commands file names her.
        GameProcess carol = game.Join("Carol", "acc-carol");
        carol.Type("quit");
        Assert.True(carol.Exited());
        // Two same gives in the same second: two lines alike, both to be kept.
        File.WriteAllText(Path.Combine(server.Dir, "BepInEx/config/emeraude-admin/commands.txt"), "give Carol Wood 5\ngive Carol Wood 5\n");
        server.WaitFile("BepInEx/config/emeraude-admin/replies.log", "| give Carol Wood 5\n    Carol is not online");
        alice.Type("adm:give Bob Resin 2");
        // A give to an offline player is queued, not refused; adm:pending lists one line per
        // player, gives in the order made.
        alice.Expect("Bob is not online: 2 Resin will be given at their next spawn (adm:pending).");
        alice.Type("adm:give Bob Stone 3");
        alice.Type("adm:pending");
        alice.Expect("Bob: 2 Resin, 3 Stone");
        alice.Type("adm:pending clear Bob");
        // Clearing Bob's gives leaves Carol's, and both of her identical gives are still there.
        alice.Expect("2 pending give(s) for Bob cancelled.");
        alice.Type("adm:pending");
        alice.Expect("Carol: 5 Wood, 5 Wood");
        alice.Type("adm:give Bob Flint 4 2");
        alice.Expect("Bob is not online");
        bob = game.Join("Bob", "acc-bob");
        bob.Expect("[screen] Received: 4 Flint");
        // The quality 2 stays with the queued give and reaches the journal when Bob spawns.
        server.WaitFile(BobJournal, ": 4 Flint (quality 2)");
        alice.Type("adm:attente");
        // Carol's gives are still listed because she has not come back.
        alice.Expect("Carol: 5 Wood, 5 Wood");
    }
}
