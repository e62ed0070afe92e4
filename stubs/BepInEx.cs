/*
 * Stand-in for the BepInEx mod loader: the plug-in attribute and base class, config files and log
 * sources, and the host-side Chainloader.LoadPlugins that loads a folder of plug-in DLLs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Where each plug-in's &lt;GUID&gt;.cfg is read from.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Host side: loads the folder's DLLs and adds one component per [BepInPlugin] class to one
        /// manager object, whose Awake runs then.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(string folder)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Plug-ins load in file-name order with no dependency sorting, unlike BepInEx, whose
            // chain loader orders plug-ins by the dependencies they declare.
            return Directory.GetFiles(folder, "*.dll").OrderBy(f => f)
                .SelectMany(f => Assembly.LoadFrom(f).GetTypes())
                .Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (BaseUnityPlugin)manager.AddComponent(t))
                .ToList();
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads the loader's format: [Section] lines, then Key = Value; # starts a comment.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> fileValues = new();
        private readonly Dictionary<(string, string), object> entries = new();

        public ConfigFile(string path)
        {
            string section = "";
            foreach (var raw in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && eq > 0) fileValues[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding never writes the file, unlike BepInEx, which saves the config file with the
        /// bound defaults when a new entry is bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(configDescription) { Value = defaultValue };
            if (fileValues.TryGetValue((section, key), out var text))
                entry.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            entries[(section, key)] = entry;
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        private T value;
        private readonly ConfigDescription description;
        internal ConfigEntry(ConfigDescription description) => this.description = description;

        /// <summary>Held within the description's acceptable values.</summary>
        public T Value
        {
            get => value;
            // Setting the value raises no SettingChanged event here, unlike BepInEx's ConfigEntry.
            set => this.value = description?.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to standard output as [Level  :Source Name] text.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
        /// <summary>
        /// Lines go straight to standard output, unlike BepInEx, where log sources feed listeners
        /// such as the console and the log file.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
