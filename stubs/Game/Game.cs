// Stand-in for the game itself: its start in each mode, the frame loop, the character file, respawns and the console.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    internal static readonly Vector3 SpawnPoint = new Vector3(0f, 30f, 0f);
    private const float AutoSaveEvery = 1200f;
    private const float RespawnAfter = 3f;

    public float m_saveTimer;
    private PlayerProfile m_playerProfile;
    private float m_respawnAt = -1f;
    internal bool m_quit;

    private void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>Once the network is up: the game's own routed calls, then the first spawn of a character, if this peer plays.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        ZRoutedRpc.instance.Register<int, string>("ShowMessage", (sender, type, text) => MessageHud.instance?.ShowMessage((MessageHud.MessageType)type, text));
        if (m_playerProfile != null) m_respawnAt = Time.time;
    }

    /// <summary>Writes the character to its file; m_saveTimer goes back to 0 only when it was written.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile()
    {
        if (m_playerProfile == null) return;
        if (Player.m_localPlayer != null) Player.m_localPlayer.Save(m_playerProfile.m_data);
        m_playerProfile.Save();
        m_saveTimer = 0f;
        System.Console.WriteLine($"Character {m_playerProfile.GetName()} saved.");
    }

    internal void OnLocalPlayerDied(Player p)
    {
        p.Save(m_playerProfile.m_data);
        m_playerProfile.m_data.Position = SpawnPoint;
        m_respawnAt = Time.time + RespawnAfter;
    }

    /// <summary>Leaves the world: the character is saved, then the connections close and the game ends.</summary>
    internal void Logout()
    {
        if (m_quit) return;
        m_quit = true;
        SavePlayerProfile();
        ZNet.instance.Shutdown();
    }

    private void Update()
    {
        if (m_playerProfile == null) return;
        m_saveTimer += Time.deltaTime;
        if (m_saveTimer >= AutoSaveEvery) SavePlayerProfile();
        if (m_respawnAt >= 0f && Time.time >= m_respawnAt && Player.m_localPlayer == null && !m_quit)
        {
            m_respawnAt = -1f;
            GameObject go = new GameObject(m_playerProfile.GetName());
            Player p = go.AddComponent<Player>();
            p.Load(m_playerProfile.m_data);
            Player.m_localPlayer = p;
            // The server hears of the new character before anything the character does.
            ZNet.instance.ReportCharacter();
            p.OnSpawned();
        }
    }

    /// <summary>
    /// The game's executable after the mod loader: "server", "host &lt;player&gt;" or "join &lt;player&gt; &lt;account id&gt;".
    /// False, with the usage printed, for anything else.
    /// </summary>
    public static bool StartMode(string[] args)
    {
        string mode = args.Length > 0 ? args[0] : "";
        if (!(mode == "server" && args.Length == 1 || mode == "host" && args.Length == 2 || mode == "join" && args.Length == 3))
        {
            System.Console.WriteLine("Usage: server | host <player> | join <player> <account id>");
            return false;
        }
        new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        new ZDOMan();
        new ZRoutedRpc();
        ZNet net = new GameObject("_ZNet").AddComponent<ZNet>();
        if (mode == "join")
        {
            if (!net.Connect(args[2], args[1])) return false;
        }
        else
        {
            net.Listen(mode == "server");
            new GameObject("_EnvMan").AddComponent<EnvMan>();
            new GameObject("_RandEventSystem").AddComponent<RandEventSystem>();
        }
        Game game = new GameObject("_Game").AddComponent<Game>();
        if (mode != "server")
        {
            game.m_playerProfile = new PlayerProfile(args[1]);
            MessageHud.instance = new MessageHud();
            Console.instance = new GameObject("_Console").AddComponent<Console>();
            Terminal.InitTerminal();
        }
        game.Start();
        return true;
    }

    /// <summary>The frame loop, until the game ends; a player's typed lines go to the console, and the end of input leaves.</summary>
    public static void Run()
    {
        ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
        if (Console.instance != null)
            new Thread(() =>
            {
                string line;
                while ((line = System.Console.ReadLine()) != null) typed.Enqueue(line);
                typed.Enqueue(null);
            }) { IsBackground = true }.Start();
        Stopwatch clock = Stopwatch.StartNew();
        while (!instance.m_quit)
        {
            while (typed.TryDequeue(out string line))
            {
                if (line == null) instance.Logout();
                else Console.instance.TryRunCommand(line);
            }
            float dt = (float)clock.Elapsed.TotalSeconds;
            clock.Restart();
            Time.Frame(dt);
            Thread.Sleep(20);
        }
    }
}

/// <summary>A character and its file, characters/&lt;name&gt;.txt in the player's folder.</summary>
public class PlayerProfile
{
    internal class Data
    {
        internal Vector3 Position = Game.SpawnPoint;
        internal List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
        internal ItemDrop.ItemData Right, Chest;
        internal Dictionary<string, string> Custom = new Dictionary<string, string>();
        internal Dictionary<Skills.SkillType, float> Skills = new Dictionary<Skills.SkillType, float>();
    }

    private readonly string m_playerName;
    internal readonly Data m_data = new Data();
    private string FilePath => Path.Combine("characters", m_playerName + ".txt");

    internal PlayerProfile(string name)
    {
        m_playerName = name;
        if (File.Exists(FilePath)) Load();
    }

    public string GetName() => m_playerName;

    private static string F(float f) => f.ToString("R", CultureInfo.InvariantCulture);
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>One line a fact, its fields separated by tabs.</summary>
    internal void Save()
    {
        // Characters are kept here as plain text lines, one fact a line, while the game stores its
        // characters in a binary file.
        List<string> lines = new List<string> { $"position\t{F(m_data.Position.x)}\t{F(m_data.Position.y)}\t{F(m_data.Position.z)}" };
        lines.AddRange(m_data.Items.Select(i => $"item\t{i.m_dropPrefab.name}\t{i.m_stack}\t{i.m_quality}\t{F(i.m_durability)}\t{(i == m_data.Right ? "hand" : i == m_data.Chest ? "chest" : "")}"));
        lines.AddRange(m_data.Custom.Select(kv => $"custom\t{kv.Key}\t{kv.Value}"));
        lines.AddRange(m_data.Skills.Select(kv => $"skill\t{kv.Key}\t{F(kv.Value)}"));
        Directory.CreateDirectory("characters");
        File.WriteAllLines(FilePath, lines);
    }

    private void Load()
    {
        foreach (string[] f in File.ReadAllLines(FilePath).Select(l => l.Split('\t')))
        {
            if (f[0] == "position") m_data.Position = new Vector3(F(f[1]), F(f[2]), F(f[3]));
            else if (f[0] == "custom") m_data.Custom[f[1]] = f[2];
            else if (f[0] == "skill") m_data.Skills[(Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), f[1])] = F(f[2]);
            else if (f[0] == "item")
            {
                ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(f[1]).GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_stack = int.Parse(f[2]);
                item.m_quality = int.Parse(f[3]);
                item.m_durability = F(f[4]);
                m_data.Items.Add(item);
                if (f[5] == "hand") m_data.Right = item;
                if (f[5] == "chest") m_data.Chest = item;
            }
        }
    }
}

/// <summary>The game's console: commands by name, each line run by its first word.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public readonly string Command, Description;
        internal readonly ConsoleEvent Action;

        /// <summary>A command is known to the console as soon as it is made.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            Action = action;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;

    /// <summary>The game's own commands: what a player does, a line each.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        Player Me() => Player.m_localPlayer;
        void WithPlayer(string name, string help, Action<Player, string[]> act) => new ConsoleCommand(name, help, a =>
        {
            if (Me() == null) a.Context.AddString("No character in the world right now.");
            else act(Me(), a.Args);
        });
        WithPlayer("status", "what the game's screens show", (p, a) => p.Status());
        WithPlayer("hurt", "<amount> [effect]: lose health, stamina and eitr, and gain the effect", (p, a) =>
        {
            if (a.Length > 1 && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount)) p.Hurt(amount, a.Length > 2 ? a[2] : null);
            else System.Console.WriteLine("Usage: hurt <amount> [effect]");
        });
        WithPlayer("equip", "<item>: take a weapon in hand or wear armour", (p, a) => p.Equip(a.Length > 1 ? a[1] : ""));
        WithPlayer("attack", "one hit with the item in hand", (p, a) => p.Attack());
        WithPlayer("die", "the character dies", (p, a) => p.OnDeath());
        WithPlayer("portal", "<name>: build a portal here", (p, a) => p.BuildPortal(string.Join(" ", a.Skip(1))));
        new ConsoleCommand("save", "save the character", a => Game.instance.SavePlayerProfile());
        new ConsoleCommand("quit", "save and leave", a => Game.instance.Logout());
    }

    /// <summary>
    /// The text goes to standard output here, while the game writes it into its in-game console
    /// window.
    /// </summary>
    public void AddString(string text) => System.Console.WriteLine(text);

    public void TryRunCommand(string line)
    {
        string[] args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand c)) c.Action(new ConsoleEventArgs { Args = args, Context = this });
        else AddString("Unknown command: " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;

    public void Print(string text) => AddString(text);
}
