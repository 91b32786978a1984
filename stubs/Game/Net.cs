// Stand-in for the game's network: one process a peer on loopback, a server (dedicated or listen host) or a client, and its routed calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;
    public ISocket m_socket;
    internal bool m_ready;

    public bool IsReady() => m_ready;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly long s_uid = (long)(new System.Random().NextDouble() * long.MaxValue) + 1;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private TcpListener m_listener;
    private ZNetPeer m_serverPeer;
    private bool m_server;
    private bool m_dedicated;
    private double m_netTime = 2160.0; // the morning of the second day
    private ZDOID m_sentCharacter = ZDOID.None;
    private Vector3 m_sentPos;

    /// <summary>The port every process of a game agrees on: 2456, or the one GAME_PORT names.</summary>
    internal static int Port => int.TryParse(Environment.GetEnvironmentVariable("GAME_PORT"), out int p) ? p : 2456;

    public static long GetUID() => s_uid;
    public bool IsServer() => m_server;
    public bool IsDedicated() => m_dedicated;
    public List<ZNetPeer> GetPeers() => m_peers.ToList();
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_serverPeer;
    public double GetTimeSeconds() => m_netTime;
    internal void SetNetTime(double time) => m_netTime = time;

    /// <summary>The server's adminlist.txt, one account id a line, read at each question so that an edit counts at once.</summary>
    public bool IsAdmin(string hostName)
        => File.Exists("adminlist.txt") && File.ReadAllLines("adminlist.txt").Any(l => l.Trim() == hostName);

    private void Awake() => instance = this;

    internal void Listen(bool dedicated)
    {
        m_server = true;
        m_dedicated = dedicated;
        m_listener = new TcpListener(IPAddress.Loopback, Port);
        m_listener.Start();
        System.Console.WriteLine($"Server listening on port {Port}.");
    }

    /// <summary>Joins the server on this machine: the greeting is answered before the game goes on.</summary>
    internal bool Connect(string account, string playerName)
    {
        TcpClient client = new TcpClient();
        try { client.Connect(IPAddress.Loopback, Port); }
        catch (SocketException)
        {
            System.Console.WriteLine($"No server answers on port {Port}.");
            return false;
        }
        Link link = new Link(client, account);
        link.Send(Wire.Frame(Wire.Hello, w => { w.Write(s_uid); w.Write(account); w.Write(playerName); }));
        client.ReceiveTimeout = 10000;
        BinaryReader welcome = link.ReadBlocking();
        if (welcome == null || welcome.ReadByte() != Wire.Welcome)
        {
            System.Console.WriteLine("The server did not answer.");
            return false;
        }
        m_serverPeer = new ZNetPeer { m_uid = welcome.ReadInt64(), m_socket = link, m_ready = true, m_playerName = "server" };
        m_netTime = welcome.ReadDouble();
        System.Console.WriteLine($"Connected to the server on port {Port}.");
        return true;
    }

    /// <summary>Drops a peer: the peer is told, then its connection closes.</summary>
    private void InternalKick(ZNetPeer peer)
    {
        Send(peer, Wire.Frame(Wire.Kicked, w => { }));
        Disconnect(peer);
    }

    /// <summary>Called whenever a connection ends, whoever ended it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        ((Link)peer.m_socket).Close();
        if (m_server)
        {
            m_peers.Remove(peer);
            System.Console.WriteLine($"{peer.m_playerName} left.");
        }
        else if (peer == m_serverPeer)
        {
            m_serverPeer = null;
            System.Console.WriteLine("Disconnected from the server.");
            Game.instance?.Logout();
        }
    }

    /// <summary>Closes every connection when the game ends.</summary>
    internal void Shutdown()
    {
        foreach (ZNetPeer p in m_peers.ToList()) Disconnect(p);
        if (m_serverPeer != null) ((Link)m_serverPeer.m_socket).Close();
        m_serverPeer = null;
        m_listener?.Stop();
        m_listener = null;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        if (m_listener != null)
            while (m_listener.Pending())
                m_peers.Add(new ZNetPeer { m_socket = new Link(m_listener.AcceptTcpClient(), "") });
        foreach (ZNetPeer peer in m_peers.ToList()) Receive(peer);
        ReportCharacter();
        if (m_serverPeer != null) Receive(m_serverPeer);
    }

    /// <summary>A client tells the server where its character is, and whether it has one alive.</summary>
    internal void ReportCharacter()
    {
        if (m_serverPeer == null) return;
        Player p = Player.m_localPlayer;
        ZDOID id = p != null ? p.GetZDOID() : ZDOID.None;
        Vector3 pos = p != null ? p.transform.position : m_sentPos;
        if (id.Equals(m_sentCharacter) && Vector3.Distance(pos, m_sentPos) < 0.01f) return;
        m_sentCharacter = id;
        m_sentPos = pos;
        Send(m_serverPeer, Wire.Frame(Wire.Character, w => { Wire.Write(w, id); Wire.Write(w, pos); }));
    }

    internal void Send(ZNetPeer peer, byte[] frame) => ((Link)peer.m_socket).Send(frame);

    private void Receive(ZNetPeer peer)
    {
        Link link = (Link)peer.m_socket;
        foreach (BinaryReader r in link.Receive())
        {
            byte kind = r.ReadByte();
            if (kind == Wire.Hello)
            {
                peer.m_uid = r.ReadInt64();
                link.m_hostName = r.ReadString();
                peer.m_playerName = r.ReadString();
                peer.m_ready = true;
                link.Send(Wire.Frame(Wire.Welcome, w => { w.Write(s_uid); w.Write(m_netTime); }));
                System.Console.WriteLine($"{peer.m_playerName} ({link.m_hostName}) joined.");
            }
            else if (kind == Wire.Character)
            {
                peer.m_characterID = Wire.ReadZDOID(r);
                peer.m_refPos = Wire.ReadVector3(r);
            }
            else if (kind == Wire.Zdo) ZDOMan.instance.Receive(r);
            else if (kind == Wire.Routed)
            {
                long sender = r.ReadInt64(), target = r.ReadInt64();
                string method = r.ReadString();
                object[] args = new object[r.ReadInt32()];
                for (int i = 0; i < args.Length; i++) args[i] = Wire.ReadValue(r);
                ZRoutedRpc.instance.Route(sender, target, method, args);
            }
            else if (kind == Wire.Kicked) System.Console.WriteLine("Kicked by the server.");
        }
        if (link.Closed && (m_peers.Contains(peer) || peer == m_serverPeer)) Disconnect(peer);
    }
}

/// <summary>Calls by name to the server, to one peer or to everybody, from any peer, keeping the first sender.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public ZRoutedRpc() => instance = this;

    /// <summary>
    /// Calls register here with one to three arguments only, whereas the real class also accepts
    /// handlers that take no argument and handlers that take four.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;

    /// <summary>To the server; nothing goes out once a client has lost it.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        long server = ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? Everybody;
        if (server != Everybody) InvokeRoutedRPC(server, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => Route(ZNet.GetUID(), targetPeerID, methodName, parameters);

    /// <summary>A client sends everything to the server, which hands each call on to its target.</summary>
    internal void Route(long sender, long target, string method, object[] args)
    {
        ZNet net = ZNet.instance;
        byte[] frame = null;
        byte[] Frame() => frame ??= Wire.Frame(Wire.Routed, w =>
        {
            w.Write(sender);
            w.Write(target);
            w.Write(method);
            w.Write(args.Length);
            foreach (object a in args) Wire.WriteValue(w, a);
        });
        if (net.IsServer())
        {
            foreach (ZNetPeer p in net.GetPeers())
                if (p.IsReady() && p.m_uid != sender && (target == Everybody || target == p.m_uid)) net.Send(p, Frame());
        }
        else if (sender == ZNet.GetUID() && target != sender && net.GetServerPeer() != null) net.Send(net.GetServerPeer(), Frame());
        if (target == Everybody || target == ZNet.GetUID()) Handle(sender, method, args);
    }

    private void Handle(long sender, string method, object[] args)
    {
        if (!m_functions.TryGetValue(method, out Delegate f)) return;
        try { f.DynamicInvoke(new object[] { sender }.Concat(args).ToArray()); }
        catch (TargetInvocationException e) { Debug.LogWarning($"{method}: {e.InnerException}"); }
        catch (ArgumentException e) { Debug.LogWarning($"{method}: wrong arguments: {e.Message}"); }
    }
}

/// <summary>A connection, read without blocking; its host name is the account id the player joined with.</summary>
internal class Link : ISocket
{
    private readonly TcpClient m_client;
    private readonly List<byte> m_buffer = new List<byte>();
    internal string m_hostName;
    internal bool Closed;

    internal Link(TcpClient client, string hostName)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_hostName = hostName;
    }

    public string GetHostName() => m_hostName;

    internal void Send(byte[] frame)
    {
        if (Closed) return;
        try { m_client.GetStream().Write(frame, 0, frame.Length); }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { Closed = true; }
    }

    internal void Close()
    {
        if (!m_client.Connected) { Closed = true; return; }
        try { m_client.Client.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
        m_client.Close();
        Closed = true;
    }

    internal BinaryReader ReadBlocking()
    {
        try
        {
            byte[] head = ReadExactly(4);
            return new BinaryReader(new MemoryStream(ReadExactly(BitConverter.ToInt32(head, 0))));
        }
        catch (IOException) { return null; }
    }

    private byte[] ReadExactly(int n)
    {
        byte[] data = new byte[n];
        for (int got = 0; got < n;)
        {
            int r = m_client.GetStream().Read(data, got, n - got);
            if (r == 0) throw new IOException("closed");
            got += r;
        }
        return data;
    }

    /// <summary>The whole frames that have arrived; a connection that the other side ended is marked closed.</summary>
    internal IEnumerable<BinaryReader> Receive()
    {
        List<BinaryReader> frames = new List<BinaryReader>();
        if (Closed) return frames;
        try
        {
            Socket s = m_client.Client;
            while (s.Available > 0)
            {
                byte[] chunk = new byte[s.Available];
                int n = s.Receive(chunk);
                m_buffer.AddRange(chunk.Take(n));
            }
            if (s.Poll(0, SelectMode.SelectRead) && s.Available == 0) Closed = true;
        }
        catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { Closed = true; }
        while (m_buffer.Count >= 4)
        {
            int length = BitConverter.ToInt32(m_buffer.Take(4).ToArray(), 0);
            if (m_buffer.Count < 4 + length) break;
            frames.Add(new BinaryReader(new MemoryStream(m_buffer.Skip(4).Take(length).ToArray())));
            m_buffer.RemoveRange(0, 4 + length);
        }
        return frames;
    }
}

/// <summary>What crosses the network: a length, a kind, then its fields.</summary>
internal static class Wire
{
    internal const byte Hello = 1, Welcome = 2, Character = 3, Routed = 4, Kicked = 5, Zdo = 6;

    internal static byte[] Frame(byte kind, Action<BinaryWriter> body)
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        w.Write(0);
        w.Write(kind);
        body(w);
        w.Flush();
        byte[] frame = ms.ToArray();
        BitConverter.GetBytes(frame.Length - 4).CopyTo(frame, 0);
        return frame;
    }

    internal static void Write(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    internal static Vector3 ReadVector3(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    internal static void Write(BinaryWriter w, ZDOID id) { w.Write(id.UserID); w.Write(id.ID); }
    internal static ZDOID ReadZDOID(BinaryReader r) => new ZDOID(r.ReadInt64(), r.ReadUInt32());

    /// <summary>The argument types a routed call may carry, each behind a tag.</summary>
    internal static void WriteValue(BinaryWriter w, object value)
    {
        switch (value)
        {
            case string s: w.Write('s'); w.Write(s); break;
            case int i: w.Write('i'); w.Write(i); break;
            case long l: w.Write('l'); w.Write(l); break;
            case float f: w.Write('f'); w.Write(f); break;
            case bool b: w.Write('b'); w.Write(b); break;
            case Vector3 v: w.Write('v'); Write(w, v); break;
            // In this stub, a routed call can carry only these six types and any other throws,
            // whereas the real class also carries values such as a ZDOID or a ZPackage.
            default: throw new ArgumentException("a routed call can't carry " + value?.GetType());
        }
    }

    internal static object ReadValue(BinaryReader r)
    {
        switch (r.ReadChar())
        {
            case 's': return r.ReadString();
            case 'i': return r.ReadInt32();
            case 'l': return r.ReadInt64();
            case 'f': return r.ReadSingle();
            case 'b': return r.ReadBoolean();
            default: return ReadVector3(r);
        }
    }
}
