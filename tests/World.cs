// Test world: an offline (or server/client) session with the local player, both add-ons loaded
// through the stand-in loader, torn down again after each test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace SolvaVik.Tests;

public sealed class World : IDisposable
{
    public static readonly string ConfigFolder = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");

    public World(bool load = true, Action setup = null)
    {
        Paths.ConfigPath = ConfigFolder;
        ManualLogSource.Lines.Clear();
        Host.StartOffline();
        Host.EnsureUi();
        Player = Host.SpawnLocalPlayer(Vector3.zero);
        setup?.Invoke();
        if (load)
            Plugins = Load(typeof(global::SolvaVik.QoL.Plugin).Assembly, typeof(global::GarleNia.Plugin).Assembly);
    }

    public Player Player { get; }
    public List<BaseUnityPlugin> Plugins { get; private set; } = new List<BaseUnityPlugin>();

    public static List<BaseUnityPlugin> Load(params System.Reflection.Assembly[] assemblies) => Chainloader.Load(assemblies);

    public static IEnumerable<string> Log(string level) => ManualLogSource.Lines.Where(l => l.StartsWith("[" + level));

    public void Frames(float seconds) => Engine.Run(seconds);

    public void Dispose()
    {
        Chainloader.Unload();
        Host.Shutdown();
    }
}
