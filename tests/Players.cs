using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace EmeraudeAdmin.Tests;

/// <summary>
/// One process of the game, started from the README's program in a folder of its own: the dedicated server,
/// the listen host or a player who joins. Its output is read line by line, in order.
/// </summary>
public sealed class GameProcess : IDisposable
{
    static readonly string Program = Path.Combine(AppContext.BaseDirectory, "game.dll");
    readonly Process process;
    readonly List<string> lines = new();
    int read;
    public readonly string Dir;

    public GameProcess(string dir, int port, params string[] args)
    {
        Dir = dir;
        Directory.CreateDirectory(dir);
        ProcessStartInfo start = new("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Program);
        foreach (string a in args) start.ArgumentList.Add(a);
        start.Environment["GAME_PORT"] = port.ToString();
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
    }

    public void Type(string line) => process.StandardInput.WriteLine(line);

    /// <summary>The next line, after those already read, that holds the text.</summary>
    public string Expect(string text, int seconds = 20)
    {
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(50))
            lock (lines)
                for (; read < lines.Count; read++)
                    if (lines[read].Contains(text)) return lines[read++];
        lock (lines) throw new Xunit.Sdk.XunitException($"no \"{text}\" in:\n{string.Join("\n", lines)}");
    }

    /// <summary>Whether any line printed so far holds the text.</summary>
    public bool Printed(string text)
    {
        lock (lines) return lines.Any(l => l.Contains(text));
    }

    public bool Exited(int seconds = 10) => process.WaitForExit(seconds * 1000);

    public string File(string path) => System.IO.File.ReadAllText(Path.Combine(Dir, path));

    /// <summary>A file of the process, once it holds the text.</summary>
    public string WaitFile(string path, string text, int seconds = 20)
    {
        string full = Path.Combine(Dir, path);
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            if (System.IO.File.Exists(full) && System.IO.File.ReadAllText(full).Contains(text)) return System.IO.File.ReadAllText(full);
        throw new Xunit.Sdk.XunitException($"no \"{text}\" in {full}:\n{(System.IO.File.Exists(full) ? System.IO.File.ReadAllText(full) : "(none)")}");
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.WaitForExit();
    }
}

/// <summary>A game of several processes on one free port, each in a folder of a fresh temporary directory.</summary>
public sealed class Players : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "ea-" + Guid.NewGuid().ToString("N"));
    readonly int port = FreePort();
    readonly List<GameProcess> games = new();

    public static int FreePort()
    {
        TcpListener l = new(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>The dedicated server, its admin list holding these account ids.</summary>
    public GameProcess Server(params string[] admins)
    {
        Directory.CreateDirectory(Path.Combine(Root, "server"));
        File.WriteAllLines(Path.Combine(Root, "server", "adminlist.txt"), admins);
        GameProcess g = Start("server", "server");
        g.Expect("listening");
        return g;
    }

    public GameProcess Host(string name)
    {
        GameProcess g = Start(name, "host", name);
        g.Expect(name + " spawned");
        return g;
    }

    public GameProcess Join(string name, string account)
    {
        GameProcess g = Start(name, "join", name, account);
        g.Expect(name + " spawned");
        return g;
    }

    GameProcess Start(string folder, params string[] args)
    {
        GameProcess g = new(Path.Combine(Root, folder), port, args);
        games.Add(g);
        return g;
    }

    public void Dispose()
    {
        foreach (GameProcess g in games) g.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
