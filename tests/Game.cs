using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The host's part, once per test run: a loader folder of its own, the game's objects, the
/// plug-ins started through the loader stand-in, and the frame loop. Joiners and hosts in other
/// processes are instances of the example.
/// </summary>
public static class Game
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "standin-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
    public static NetworkManager Network { get; private set; } = null!;
    private static bool started;

    /// <summary>Starts the plug-ins once; later calls do nothing.</summary>
    public static void Start()
    {
        if (started) return;
        started = true;
        Environment.SetEnvironmentVariable("BEPINEX_ROOT", Path.Combine(Root, "BepInEx"));
        BepInEx.Logging.Logger.MessageLogged += (level, source, text) => Log.Enqueue($"[{level}:{source}] {text}");
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
        Chainloader.Start(Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
            .Select(f => Assembly.LoadFrom(f))
            .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == "Stubs") || a.GetName().Name == "Stubs"));
        Frames(1);
    }

    public static void Frames(int count, float seconds = 1f / 60f)
    {
        for (int i = 0; i < count; i++) PlayerLoop.RunFrame(seconds);
    }

    /// <summary>Runs frames until the condition holds; fails after the timeout.</summary>
    public static void Until(Func<bool> condition, double timeoutSeconds = 20, string what = "condition")
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < timeoutSeconds, $"Timed out waiting for {what}");
            PlayerLoop.RunFrame(1f / 60f);
            Thread.Sleep(5);
        }
    }

    public static bool Logged(string text) => Log.Any(l => l.Contains(text));

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Opens this process's lobby as host on a free port.</summary>
    public static void Host()
    {
        Start();
        Network.Shutdown();
        Network.Port = FreePort();
        Network.StartHost();
    }

    /// <summary>Joins the lobby of an example instance as a client.</summary>
    public static void Join(Example host)
    {
        Start();
        Network.Shutdown();
        Network.Port = host.Port;
        Until(() => host.Logged("Lobby open"), what: "the example's lobby");
        Network.StartClient();
        Until(() => Network.IsConnectedClient, what: "the connection");
    }

    public static void Leave() => Network.Shutdown();
}

/// <summary>A second instance of the example: its own loader folder, its log read line by line.</summary>
public sealed class Example : IDisposable
{
    private readonly Process process;
    public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
    public readonly string Root = Path.Combine(Game.Root, "example-" + Guid.NewGuid().ToString("N"));
    public int Port { get; }

    /// <summary>Writes each given config file (name, text) into the instance's config folder first.</summary>
    public Example(bool join, int port, params (string File, string Text)[] configs) : this(join, port, AppContext.BaseDirectory, configs)
    {
    }

    /// <summary>Runs the example from the given folder of built assemblies.</summary>
    public Example(bool join, int port, string folder, params (string File, string Text)[] configs)
    {
        Port = port;
        Directory.CreateDirectory(ConfigPath(""));
        foreach (var (file, text) in configs) File.WriteAllText(ConfigPath(file), text);
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(folder, "Example.dll")}\" {(join ? "--join" : "--port")} {port}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Root,
        };
        start.Environment["BEPINEX_ROOT"] = Path.Combine(Root, "BepInEx");
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) Log.Enqueue(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) Log.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string ConfigPath(string file) => Path.Combine(Root, "BepInEx", "config", file);

    public bool Logged(string text) => Log.Any(l => l.Contains(text));

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.WaitForExit();
    }
}
