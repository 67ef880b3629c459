// Stand-in for BepInEx 6 (IL2CPP): the plug-in attribute, BasePlugin with its log and config, a log
// that prints to the console, a config file read from and written to BepInEx/config/<GUID>.cfg, and
// the chainloader that finds a plug-in in an assembly and loads it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>Where config files lie: BepInEx/config under the game's folder (here, the working folder).</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }

    /// <summary>The loader: every [BepInPlugin] BasePlugin in the assembly is created, then Load is called.</summary>
    public static class IL2CPPChainloader
    {
        public static List<BasePlugin> LoadPlugins(Assembly assembly)
        {
            var plugins = new List<BasePlugin>();
            foreach (var type in assembly.GetTypes().Where(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract
                         && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var plugin = (BasePlugin)Activator.CreateInstance(type);
                plugin.Load();
                plugins.Add(plugin);
            }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        /// <summary>
        /// Prints straight to the console, unlike BepInEx, which hands each entry to its registered
        /// log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string section, string key), string> m_values = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public void Reload()
        {
            string section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    var split = line.IndexOf('=');
                    m_values[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Binding the same section and key a second time makes a new entry that Save writes again.
        /// BepInEx instead returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (m_values.TryGetValue((section, key), out var text))
            {
                // A value that cannot be converted keeps the default silently here; BepInEx logs a
                // warning for it.
                try { entry.BoxedValue = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { /* an unreadable value keeps the default */ }
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>();
            foreach (var group in m_entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var entry in group)
                {
                    lines.Add(string.Empty);
                    lines.Add($"## {entry.Description}");
                    lines.Add($"# Setting type: {entry.SettingType.Name}");
                    lines.Add($"# Default value: {Format(entry.DefaultValue)}");
                    lines.Add($"{entry.Key} = {Format(entry.BoxedValue)}");
                }
                lines.Add(string.Empty);
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        /// <summary>
        /// Lower-cases every value, strings included. BepInEx writes each value through its TOML
        /// converter, which keeps a string's case.
        /// </summary>
        private static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture).ToLowerInvariant();
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, defaultValue, description) { m_value = defaultValue; }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => m_value; set => m_value = (T)value; }

        public T Value
        {
            get => m_value;
            // Saves on every set, even of an equal value. BepInEx skips an unchanged value and
            // raises SettingChanged before it saves.
            set { m_value = value; ConfigFile.Save(); }
        }
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>BepInEx's interpolated log handlers live here; the overlay imports the namespace and calls none.</summary>
    public static class InterpolationNamespace { }
}
