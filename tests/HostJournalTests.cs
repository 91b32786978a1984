using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace EmeraudeAdmin.Tests;

/// <summary>The in-process listen host, whose clock the test moves on by hand.</summary>
[Collection("in process")]
public class HostJournalTests(HostInProcess host)
{
    static void Frames(int count, float seconds)
    {
        for (int i = 0; i < count; i++) UnityEngine.Time.Frame(seconds);
    }

    static int Count(string text, string what) => Regex.Matches(text, Regex.Escape(what)).Count;

    [Fact]
    public void FrenchJournalGetsConnectionReportsPositionsAndSnapshots()
    {
        Frames(3, 1f);
        global::Console.instance.TryRunCommand("adm:give Alice Wood 5");
        Frames(2, 1f);
        string journal = host.Journal("Alice_hote.log");
        Assert.Contains("| connexion", journal);
        Assert.Contains("| apparition : vide", journal);
        Assert.Contains("| reçoit de hôte : 5 Wood", journal);
        Assert.Contains("| +5 Wood", journal);
        Assert.Contains("[Emeraude Admin] 5 Wood donné(s) à Alice.", host.Output.ToString());

        // PositionEverySeconds = 5 in the file was brought back to 10: two lines in twenty seconds.
        int positions = Count(journal, "| position");
        Frames(20, 1f);
        Assert.Equal(positions + 2, Count(host.Journal("Alice_hote.log"), "| position"));

        // A full inventory every SnapshotEveryMinutes, only when it changed since the last one.
        Frames(1, 300f);
        Assert.Contains("| inventaire : Wood ×5", host.Journal("Alice_hote.log"));
        Frames(1, 300f);
        Assert.Equal(1, Count(host.Journal("Alice_hote.log"), "| inventaire :"));
    }

    /// <summary>What the host's console printed after running the line and a few frames.</summary>
    string Typed(string line, int frames = 1)
    {
        int start = host.Output.ToString().Length;
        global::Console.instance.TryRunCommand(line);
        Frames(frames, 1f);
        return host.Output.ToString().Substring(start);
    }

    [Fact]
    public void DayAndNightMoveTheWorldClockOnToTheMorningOrTheEvening()
    {
        Assert.Contains("Il fait déjà jour.", Typed("adm:jour"));
        Assert.Contains("Passage au soir.", Typed("adm:nuit"));
        Assert.Contains("Le temps défile déjà.", Typed("adm:nuit", 13));
        Assert.Contains("Il fait déjà nuit.", Typed("adm:night"));
        Assert.Contains("Passage au matin.", Typed("adm:day", 13));
        Assert.Contains("Il fait déjà jour.", Typed("adm:day"));
    }
}
