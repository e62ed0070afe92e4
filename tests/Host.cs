// Loads both plug-in DLLs once for the run through the loader stand-in, as the mod loader does,
// captures the log, and builds the small scenes the tests play through the engine loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    public const float Dt = 0.125f;
    private static readonly StringWriter log = new();
    public static readonly List<BaseUnityPlugin> Plugins;
    public static readonly string LoadLog;

    static Host()
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "YourName.FirstREPOPlugin.cfg"), "[Manual Battery Charge]\nChargePerSecond = 20\n");
        Console.SetOut(log);
        Plugins = Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"));
        LoadLog = TakeLog();
    }

    /// <summary>The entry a plug-in bound: binding the same key again returns it.</summary>
    public static ConfigEntry<T> Setting<T>(string guid, string section, string key, T defaultValue) =>
        Plugins.Single(p => p.Info.Metadata.GUID == guid).Config.Bind(section, key, defaultValue, "");

    /// <summary>A new scene in single player (or as given), default settings, an empty log.</summary>
    public static void NewScene(bool inRoom = false, bool master = false)
    {
        EngineLoop.LoadScene();
        PhotonNetwork.InRoom = inRoom;
        PhotonNetwork.IsMasterClient = master;
        PhotonNetwork.Buffered.Clear();
        Setting("com.custom.virtualinventoryslots", "General", "Enabled", true).Value = true;
        Setting("com.custom.virtualinventoryslots", "General", "AdditionalSlots", 3).Value = 3;
        Setting("YourName.FirstREPOPlugin", "Manual Battery Charge", "ConsumeTruckBattery", false).Value = false;
        TakeLog();
    }

    public static string TakeLog()
    {
        string text = log.ToString();
        log.GetStringBuilder().Clear();
        return text;
    }

    public static int Count(string text, string line) => text.Split('\n').Count(l => l.TrimEnd() == line);

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineLoop.Frame(Dt);
    }

    /// <summary>Held for one frame.</summary>
    public static void Tap(KeyCode key)
    {
        Input.Press(key);
        Frames(1);
        Input.Release(key);
    }

    public static T Add<T>(string name, Transform parent = null) where T : Component, new()
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    /// <summary>The local player: one view for its avatar and its grabber.</summary>
    public static PhysGrabber Player()
    {
        var go = new GameObject("Player");
        go.AddComponent<PhotonView>().ViewID = 7;
        go.AddComponent<PlayerAvatar>();
        var grabber = go.AddComponent<PhysGrabber>();
        grabber.isLocal = true;
        return grabber;
    }

    public static GameObject Hold(PhysGrabber grabber, string name)
    {
        grabber.grabbed = true;
        grabber.grabbedPhysGrabObject = Add<PhysGrabObject>(name);
        return grabber.grabbedPhysGrabObject.gameObject;
    }
}
