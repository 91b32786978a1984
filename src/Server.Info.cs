using System.Collections.Generic;

namespace EmeraudeAdmin;

// Names read out of zdos and journal files, and the zdos of a prefab.
internal static partial class Server
{
    /// <summary>A portal's tag.</summary>
    internal static string Tag(ZDO z) => z.GetString(ZDOVars.s_tag, "");

    /// <summary>The name of a tombstone's owner.</summary>
    internal static string OwnerName(ZDO z) => z.GetString(ZDOVars.s_ownerName, "");

    /// <summary>The player a journal file belongs to: its name up to the last underscore.</summary>
    internal static string PlayerOf(string file) => file.Substring(0, file.LastIndexOf('_'));

    /// <summary>Every zdo of a prefab in the world, gathered in as many rounds as the game needs.</summary>
    static List<ZDO> AllZdos(string prefab)
    {
        List<ZDO> found = new();
        int index = 0;
        // GetAllZDOsWithPrefabIterative returns false until the whole world has been walked; index
        // carries the position between rounds and found keeps growing, so the empty loop body is
        // intended.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref index)) { }
        return found;
    }
}
