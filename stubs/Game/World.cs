// Stand-in for the game's world on the server: its objects (portals, tombstones), its clock and its raids.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;
}

public class ZDO
{
    public ZDOID m_uid;
    internal string m_prefab;
    internal Vector3 m_position;
    internal Quaternion m_rotation;
    internal readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public bool IsValid() => !m_uid.IsNone();
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string s) ? s : defaultValue;
    internal void Set(int hash, string value) => m_strings[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance;
    private const int PerRound = 64;
    private readonly List<ZDO> m_objects = new List<ZDO>();
    private uint m_nextId;

    public ZDOMan() => instance = this;

    /// <summary>A new object of this peer's; a client's is sent on to the server, which keeps the world.</summary>
    internal ZDO Create(string prefab, Vector3 position, Quaternion rotation, params (int Hash, string Value)[] strings)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), ++m_nextId), m_prefab = prefab, m_position = position, m_rotation = rotation };
        foreach ((int hash, string value) in strings) zdo.Set(hash, value);
        m_objects.Add(zdo);
        ZNetPeer server = ZNet.instance.GetServerPeer();
        if (server != null)
            ZNet.instance.Send(server, Wire.Frame(Wire.Zdo, w =>
            {
                Wire.Write(w, zdo.m_uid);
                w.Write(prefab);
                Wire.Write(w, position);
                // Only the turn around the vertical axis goes over the wire, and Receive rebuilds
                // the rotation from it. A tilted rotation therefore arrives level, whereas the
                // game's objects keep their whole rotation.
                w.Write(rotation.yaw);
                w.Write(zdo.m_strings.Count);
                foreach (KeyValuePair<int, string> kv in zdo.m_strings) { w.Write(kv.Key); w.Write(kv.Value); }
            }));
        return zdo;
    }

    internal void Receive(BinaryReader r)
    {
        ZDO zdo = new ZDO { m_uid = Wire.ReadZDOID(r), m_prefab = r.ReadString(), m_position = Wire.ReadVector3(r), m_rotation = Quaternion.Euler(0f, r.ReadSingle(), 0f) };
        for (int n = r.ReadInt32(); n > 0; n--) zdo.Set(r.ReadInt32(), r.ReadString());
        m_objects.Add(zdo);
    }

    public List<ZDO> GetPortalList() => m_objects.Where(z => z.m_prefab == "portal_wood").ToList();

    /// <summary>A few objects a round, as the game walks a large world; true once the walk is over.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int end = Math.Min(index + PerRound, m_objects.Count);
        zdos.AddRange(m_objects.Skip(index).Take(end - index).Where(z => z.m_prefab == prefab));
        index = end;
        return index >= m_objects.Count;
    }
}

/// <summary>The day and night cycle, over the world time that the server keeps.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800L;
    private bool m_skipTime;
    private double m_skipToTime;
    private double m_timeSkipSpeed = 1.0;

    private void Awake() => instance = this;

    public bool IsTimeSkipping() => m_skipTime;

    /// <summary>Morning is at 0.15 of a day: time runs on to the next one in twelve seconds.</summary>
    public void SkipToMorning()
    {
        double now = ZNet.instance.GetTimeSeconds();
        double day = m_dayLengthSec;
        double morning = Math.Floor(now / day) * day + day * 0.15;
        if (morning <= now) morning += day;
        m_skipToTime = morning;
        m_timeSkipSpeed = (morning - now) / 12.0;
        m_skipTime = true;
    }

    private void Update()
    {
        if (!m_skipTime) return;
        double time = ZNet.instance.GetTimeSeconds() + m_timeSkipSpeed * Time.deltaTime;
        if (time >= m_skipToTime)
        {
            time = m_skipToTime;
            m_skipTime = false;
        }
        ZNet.instance.SetNetTime(time);
    }
}

public class RandomEvent
{
    public string m_name;
    public float m_duration = 90f;
    internal Vector3 m_pos;
    internal float m_time;
}

/// <summary>The raids: one at a time, announced to the players, over when its time has run out.</summary>
public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new[] { "army_eikthyr", "army_theelder", "army_bonemass", "army_moder", "foresttrolls", "blobs", "skeletons", "surtlings", "wolves", "bats" }
        .Select(n => new RandomEvent { m_name = n }).ToList();
    private RandomEvent m_activeEvent;

    private void Awake() => instance = this;

    public RandomEvent GetActiveEvent() => m_activeEvent;

    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent e = m_events.FirstOrDefault(x => x.m_name == name);
        if (e == null) return;
        m_activeEvent = new RandomEvent { m_name = e.m_name, m_duration = e.m_duration, m_pos = pos };
        Announce($"Raid {name} at {m_activeEvent.m_pos}");
    }

    public void ResetRandomEvent()
    {
        if (m_activeEvent != null) Announce($"Raid {m_activeEvent.m_name} is over");
        m_activeEvent = null;
    }

    private static void Announce(string text)
    {
        System.Console.WriteLine(text + ".");
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ShowMessage", (int)MessageHud.MessageType.Center, text);
    }

    private void Update()
    {
        if (m_activeEvent == null) return;
        m_activeEvent.m_time += Time.deltaTime;
        if (m_activeEvent.m_time >= m_activeEvent.m_duration) ResetRandomEvent();
    }
}

public static class StringExtensionMethods
{
    /// <summary>The same number for the same text in every process, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            // A single-pass hash: its numbers differ from those of the game's own
            // GetStableHashCode, which mixes two interleaved hashes. A hash stored by the real
            // game will not match one made here.
            foreach (char c in str) hash = hash * 33 ^ c;
            return hash;
        }
    }
}
