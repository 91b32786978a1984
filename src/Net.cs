using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EmeraudeAdmin;

/// <summary>
/// Communication between the clients and the server, through calls routed by ZRoutedRpc.
/// </summary>
internal static class Net
{
    /// <summary>
    /// Names and argument types must be the same on client and server. Register binds each name to
    /// its handler.
    /// </summary>
    public const string Log = "EA_Log";           // client -> server : kind, position, data
    public const string Admin = "EA_Admin";       // client -> server : the command line, in english
    public const string Reply = "EA_Reply";       // server -> client : a message for the console
    public const string Teleport = "EA_Teleport"; // server -> client : position, exact
    public const string Give = "EA_Give";         // server -> client : prefab, amount, quality
    public const string Do = "EA_Do";             // server -> client : action, argument

    public static void Register()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        rpc.Register<string, Vector3, string>(Log, Server.OnLog);
        rpc.Register<string>(Admin, Server.OnAdmin);
        rpc.Register<string>(Reply, Client.OnReply);
        rpc.Register<Vector3, bool>(Teleport, Client.OnTeleport);
        rpc.Register<string, int, int>(Give, Client.OnGive);
        rpc.Register<string, string>(Do, Client.OnDo);
    }

    /// <summary>True only for what comes from the server.</summary>
    public static bool FromServer(long sender)
    {
        // On a server, only calls from its own UID count, so commands from the host's own client
        // pass.
        if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
        ZNetPeer server = ZNet.instance.GetServerPeer();
        return server != null && server.m_uid == sender;
    }

    public static string Encode(Dictionary<string, int> items)
        => string.Join(";", items.Where(kv => kv.Value != 0).Select(kv => kv.Key + ":" + kv.Value));

    public static Dictionary<string, int> Decode(string text)
    {
        Dictionary<string, int> items = new Dictionary<string, int>();
        foreach (string part in (text ?? "").Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits at the last colon so the count is always the last field. Entries with no key
            // or a bad number are skipped, and a repeated key keeps its last count.
            int colon = part.LastIndexOf(':');
            if (colon > 0 && int.TryParse(part.Substring(colon + 1), out int n))
                items[part.Substring(0, colon)] = n;
        }
        return items;
    }

    /// <summary>
    /// Rounded to whole units, e.g. (12, 30, -5).
    /// </summary>
    public static string Pos(Vector3 p) => $"({p.x:0}, {p.y:0}, {p.z:0})";
}
