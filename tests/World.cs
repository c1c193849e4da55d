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
        // A second of empty frames lets the add-ons' static throttles from an earlier test run out.
        Engine.Run(1f);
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

    /// <summary>Opens or closes what blocks a hotkey: the inventory, the large map, chat, the console, a
    /// text input or the menu; "dead" kills the local player.</summary>
    public void Block(string blocker, bool on)
    {
        switch (blocker)
        {
            case "inventory": if (on) InventoryGui.instance.Show(null, 1); else InventoryGui.instance.Hide(); break;
            case "map": Minimap.instance.SetMapMode(on ? Minimap.MapMode.Large : Minimap.MapMode.Small); break;
            case "chat": Host.SetChatFocus(on); break;
            case "console": Host.SetConsoleVisible(on); break;
            case "text": Host.SetTextInputVisible(on); break;
            case "menu": Host.SetMenuVisible(on); break;
            case "dead": if (on) Player.SetHealth(0f); break;
        }
    }

    /// <summary>One of SolvaVik QoL's bound settings, by the plug-in's field name; a change is saved to its file.</summary>
    public static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string field) =>
        (BepInEx.Configuration.ConfigEntry<T>)typeof(global::SolvaVik.QoL.Plugin)
            .GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .GetValue(global::SolvaVik.QoL.Plugin.Instance);

    /// <summary>SolvaVik QoL's settings file.</summary>
    public static string SettingsFile => Path.Combine(ConfigFolder, "com.selmelor.ralrino.cfg");

    /// <summary>Deletes SolvaVik's settings file, so the next start writes the defaults.</summary>
    public static void ResetSettings()
    {
        if (File.Exists(SettingsFile))
            File.Delete(SettingsFile);
    }

    /// <summary>Edits one setting in SolvaVik's settings file as a user would (adding the section or
    /// key if absent); the file's stamp moves on so a running plug-in rereads it.</summary>
    public static void SetSetting(string section, string key, string value)
    {
        var lines = File.Exists(SettingsFile) ? File.ReadAllLines(SettingsFile).ToList() : new List<string>();
        int start = lines.FindIndex(l => l.Trim() == "[" + section + "]");
        if (start < 0)
        {
            lines.Add("[" + section + "]");
            start = lines.Count - 1;
        }
        int end = lines.FindIndex(start + 1, l => l.Trim().StartsWith("["));
        if (end < 0)
            end = lines.Count;
        int at = lines.FindIndex(start + 1, end - start - 1, l => l.Split('=')[0].Trim() == key && l.Contains('='));
        if (at >= 0)
            lines[at] = key + " = " + value;
        else
            lines.Insert(end, key + " = " + value);
        DateTime before = File.Exists(SettingsFile) ? File.GetLastWriteTimeUtc(SettingsFile) : DateTime.MinValue;
        Directory.CreateDirectory(ConfigFolder);
        File.WriteAllLines(SettingsFile, lines);
        File.SetLastWriteTimeUtc(SettingsFile, new DateTime(Math.Max(File.GetLastWriteTimeUtc(SettingsFile).Ticks, before.Ticks) + TimeSpan.TicksPerSecond, DateTimeKind.Utc));
    }

    /// <summary>A chest's owner answers a chest access request with the token, a reason and the
    /// chest's saved items.</summary>
    public static void ReplyChestAccess(long owner, ZDO chest, string token, string reason, byte[] snapshot)
    {
        var reply = new ZPackage();
        reply.Write(token); reply.Write(reason); reply.Write(snapshot);
        Host.DeliverToObject(owner, chest.m_uid, "RHQOL_ChestAccessReply_v1", reply);
    }

    public void Dispose()
    {
        Chainloader.Unload();
        Host.Shutdown();
    }
}
