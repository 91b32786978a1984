/*
 * Checks, with no game running, the inventory text, the mapping of command names and the player
 * name read from a journal file name.
 */
using System.Collections.Generic;
using Xunit;

namespace EmeraudeAdmin.Tests;

/// <summary>The rules the reports and the commands rest on.</summary>
public class RulesTests
{
    [Fact]
    public void InventoryTextKeepsCountsAndSkipsWhatItCannotRead()
    {
        // A zero count is left out of the text.
        Assert.Equal("Wood:10;SwordBronze*2:1", Net.Encode(new Dictionary<string, int> { ["Wood"] = 10, ["Stone"] = 0, ["SwordBronze*2"] = 1 }));
        // "a:b:3" keeps "a:b" as the name. An empty name, a count that is not a number and an
        // empty entry are dropped. A repeated name keeps its last count, -6, even when it is
        // negative.
        Dictionary<string, int> items = Net.Decode("Wood:10;a:b:3;:4;Stone:x;;Wood:-6");
        Assert.Equal(new Dictionary<string, int> { ["Wood"] = -6, ["a:b"] = 3 }, items);
        Assert.Empty(Net.Decode(null));
    }

    [Fact]
    public void NamesComeBackToEnglishAndJournalsToTheirPlayer()
    {
        Assert.Equal("players", Commands.Canonical("joueurs"));
        Assert.Equal("heal", Commands.Canonical("heal"));
        Assert.Equal("nothing", Commands.Canonical("nothing"));
        // Only the last underscore part is cut off, so the underscore inside the name stays.
        Assert.Equal("Jean_Luc", Server.PlayerOf("Jean_Luc_acc-1.log"));
    }
}
