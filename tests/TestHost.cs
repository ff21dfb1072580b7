/*
 * Runs the example host for a test on its own temporary data folder, the way a fresh game process
 * would find things, captures what it logs, and tears it down again. Tests run one at a time: the
 * plug-in's state is static and Harmony patches are process-wide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AsyncSave;
using HarmonyLib;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

internal sealed class TestHost : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "asyncsave-test-" + Guid.NewGuid().ToString("N"));
    public Host Host;
    private readonly StringWriter m_log = new StringWriter();
    private readonly TextWriter m_console = Console.Out;

    public TestHost()
    {
        Console.SetOut(TextWriter.Synchronized(m_log));
        Start();
    }

    public string Log => m_log.ToString();

    /// <summary>A new game process on the same data folder.</summary>
    public void Start()
    {
        Application.hasQuit = false;
        typeof(AsyncSavePlugin).GetField("_quitting", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        new Harmony(AsyncSavePlugin.PluginGUID).UnpatchAll(AsyncSavePlugin.PluginGUID);
        foreach (var flag in new[] { "_worldSaveBlocked", "_characterSaveBlocked", "_reconcileForcedFullScan" })
            typeof(AsyncSave.Config.Settings).GetField(flag, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        Game.m_saveInterval = 1800f;
        ZNet.m_loadError = false;
        SaveSystem.s_sessionFlags = SaveSystemSessionFlags.None;
        PlayerProfile.SavingStarted = null;
        PlayerProfile.SavingFinished = null;
        Host = Host.Start(Folder);
    }

    /// <summary>Ends the process without a save: the network stops, the objects go.</summary>
    public void Kill()
    {
        if (Application.hasQuit) return;
        if (Host.Plugin) Host.Wait();
        if (ZNet.instance != null) ZNet.instance.StopAll();
        UnityEngine.Object.Destroy(Host.Main);
        UnityEngine.Object.Destroy(Host.Plugin.gameObject);
        Host.Frames(1);
    }

    public void Restart()
    {
        Kill();
        Start();
    }

    public void Dispose()
    {
        Kill();
        Console.SetOut(m_console);
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    /// <summary>A slow, fixed budget, so a snapshot of a few thousand objects spans many frames.</summary>
    public static void SlowSnapshots()
    {
        AsyncSave.Config.Settings.AdaptiveBudget.Value = false;
        AsyncSave.Config.Settings.SliceBudgetMs.Value = 1;
    }

    public string WorldFolder => Path.Combine(Folder, "worlds", Host.WorldName);

    /// <summary>Every object as its saved record, by id.</summary>
    public static Dictionary<ZDOID, string> Objects() =>
        ZDOMan.instance.m_objectsByID.Values.ToDictionary(z => z.m_uid, z =>
        {
            var pkg = new ZPackage();
            z.Save(pkg);
            return Convert.ToBase64String(pkg.GetArray());
        });

    /// <summary>The zone data as sorted text: zones, saved global keys, locations.</summary>
    public static string Zones()
    {
        var zs = ZoneSystem.instance;
        return string.Join(";", zs.m_generatedZones.Select(z => $"{z.x},{z.y}").OrderBy(s => s)) + "|" +
               string.Join(";", zs.m_globalKeys.OrderBy(s => s)) + "|" +
               string.Join(";", zs.m_locationInstances.Values.Select(l => $"{l.m_location.m_prefabName}@{l.m_position}:{l.m_placed}").OrderBy(s => s));
    }

    public static void AssertSameWorld(Dictionary<ZDOID, string> expected, Dictionary<ZDOID, string> actual)
    {
        Xunit.Assert.Equal(expected.Count, actual.Count);
        foreach (var kv in expected)
        {
            Xunit.Assert.True(actual.TryGetValue(kv.Key, out var record), $"object {kv.Key} was not loaded back");
            Xunit.Assert.Equal(kv.Value, record);
        }
    }
}
