// Stand-in for the plug-in loader's API: BaseUnityPlugin, the plug-in attributes, Paths, config files that
// persist to a file, and log sources that print to standard output.
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// Version stays the given string here, whereas BepInEx parses it into a System.Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The loader's folder; the host points it at the BepInEx tree in its output folder.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Instance = this };
            // Without the BepInPlugin attribute, this falls back to the type's own name, whereas
            // BepInEx throws instead of creating the plugin.
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().FullName) + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        private static readonly object s_gate = new object();
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // Writes straight to standard output under a lock; BepInEx instead raises the source's
            // log event for its registered listeners.
            lock (s_gate) Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description) { ConfigFile = file; Section = section; Key = key; Description = description; }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract string Serialize();
        internal abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description) : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            m_value = defaultValue;
        }
        public T DefaultValue { get; }
        public T Value
        {
            get => m_value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                ConfigFile.OnSettingChanged();
            }
        }
        internal override string Serialize() => Convert.ToString(m_value, System.Globalization.CultureInfo.InvariantCulture);
        internal override void Parse(string text)
        {
            try
            {
                m_value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception) { m_value = DefaultValue; }
        }
    }

    /// <summary>A config file of "[Section]" headers and "Key = Value" lines; values set are saved at once unless SaveOnConfigSet is off.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> m_orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            // An entry bound earlier with the same section and key but another type is missed by
            // this search, so a second entry is added; BepInEx throws in that case.
            var existing = m_entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (m_orphans.TryGetValue((section, key), out var text)) { entry.Parse(text); m_orphans.Remove((section, key)); }
            m_entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                var entry = m_entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (entry != null) entry.Parse(value); else m_orphans[(section, key)] = value;
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var w = new StreamWriter(ConfigFilePath, false);
            foreach (var group in m_entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{group.Key}]");
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description)) w.WriteLine("# " + e.Description);
                    w.WriteLine($"{e.Key} = {e.Serialize()}");
                }
                w.WriteLine();
            }
        }
    }
}
