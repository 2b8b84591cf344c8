// Stand-in for BepInEx 5: plugin metadata and base class, the chainloader's plugin list, paths,
// config files with bound entries, and log sources printed to the console.
using System;
using System.Collections;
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
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version stays a string in this stub, whereas BepInEx parses it into a System.Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = "BepInEx";
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            // This stub passes true for saveOnInit, whereas BepInEx creates a plugin's ConfigFile
            // with false.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        internal ManualLogSource(string source) => SourceName = source;
        public string SourceName { get; }
        void Log(string level, object data) => Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts any pair, whereas BepInEx throws ArgumentException unless minValue is
        /// lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        public void SetSerializedValue(string value) =>
            BoxedValue = SettingType == typeof(bool) ? bool.Parse(value) : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => value = defaultValue;
        public event EventHandler SettingChanged;
        /// <summary>Clamped to the acceptable values; a change raises SettingChanged and saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A settings file: values are read from it, bound entries and unbound values are written back.</summary>
    public sealed class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly bool saveOnInit;
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath; this.saveOnInit = saveOnInit;
            // When the file does not exist, this stub writes nothing here, whereas BepInEx saves a
            // new file at once if saveOnInit is true.
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    stored[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (TryGetEntry(section, key, out ConfigEntry<T> existing)) return existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description ?? new ConfigDescription(""));
            entries.Add(entry);
            if (stored.TryGetValue((section, key), out string text))
                try { entry.SetSerializedValue(text); } catch (FormatException) { }
            if (saveOnInit) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            return entry != null;
        }

        /// <summary>Drops a bound entry: it is no longer listed, found or written back.</summary>
        public bool Remove(ConfigDefinition key)
        {
            bool removed = entries.RemoveAll(e => e.Definition.Section == key.Section && e.Definition.Key == key.Key) > 0;
            stored.Remove((key.Section, key.Key));
            // This stub rewrites the file at once, whereas BepInEx's Remove only drops the entry
            // from its list and does not save.
            Save();
            return removed;
        }

        public void Save()
        {
            foreach (var entry in entries) stored[(entry.Definition.Section, entry.Definition.Key)] = entry.GetSerializedValue();
            var lines = new List<string>();
            foreach (var section in stored.Keys.Select(k => k.Item1).Distinct())
            {
                lines.Add("[" + section + "]"); lines.Add("");
                foreach (var key in stored.Keys.Where(k => k.Item1 == section).Select(k => k.Item2))
                {
                    var entry = entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
                    if (entry != null)
                    {
                        lines.Add("## " + entry.Description.Description);
                        lines.Add("# Setting type: " + entry.SettingType.Name);
                        lines.Add("# Default value: " + Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture));
                    }
                    lines.Add(key + " = " + stored[(section, key)]); lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
