using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using Unity.Netcode;
using UnityEngine;

// The host's part: loads every plug-in assembly beside this program through the loader stand-in,
// opens a lobby as host (or joins one on this machine), then runs the frame loop.
//   dotnet run --project example [-- --port N | --join N] [--frames N]
int? join = null;
int? port = null;
int frames = -1;
for (int i = 0; i + 1 < args.Length; i++)
{
    switch (args[i])
    {
        case "--join": join = int.Parse(args[++i]); break;
        case "--port": port = int.Parse(args[++i]); break;
        case "--frames": frames = int.Parse(args[++i]); break;
    }
}

var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
if ((join ?? port) is int p) network.Port = p;

Chainloader.Start(PluginAssemblies());

if (join != null) network.StartClient();
else network.StartHost();
Console.WriteLine(join != null ? $"Joined the lobby on port {network.Port}" : $"Lobby open on port {network.Port}");

const float FrameSeconds = 1f / 60f;
for (int frame = 0; frames < 0 || frame < frames; frame++)
{
    PlayerLoop.RunFrame(FrameSeconds);
    Thread.Sleep(TimeSpan.FromSeconds(FrameSeconds));
}
network.Shutdown();

static IEnumerable<Assembly> PluginAssemblies()
{
    foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
    {
        Assembly assembly;
        try
        {
            assembly = Assembly.LoadFrom(file);
        }
        catch (BadImageFormatException)
        {
            continue;
        }
        if (assembly.GetReferencedAssemblies().Any(r => r.Name == "Stubs") || assembly.GetName().Name == "Stubs") yield return assembly;
    }
}
