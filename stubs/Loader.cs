// Stand-in for the mod loader (BepInEx), which cannot be had here. It holds only the members that the
// plug-in calls: the plug-in attribute, the plug-in base class with its Logger and Config, the config folder,
// a settings file that binds, saves, reloads and clamps, and a log source that writes to standard output.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        /// <summary>
        /// The version is kept as the given text. BepInEx parses it into a System.Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    /// <summary>A plug-in: its settings file is config/&lt;GUID&gt;.cfg, its log source its name.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true, info);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder; the host lays it out and sets it.</summary>
        public static string ConfigPath { get; set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private static readonly object Lock = new object();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            lock (Lock) System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// There is no check on the bounds. BepInEx's constructor throws when minValue is not lower
        /// than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) +
            " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description; }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { _value = Clamped(defaultValue); }

        /// <summary>Setting a new value saves the file and raises the file's SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                T v = Clamped(value);
                if (Equals(v, _value)) return;
                _value = v;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamped(T v) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    /// <summary>A settings file of sections and "Key = value" lines, each with its description as comments.</summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly BepInPlugin _owner;
        private bool _reloading;

        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A value already in the file is read; the file is then written with the setting in it.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = (ConfigEntry<T>)_entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (entry != null) return entry;
            entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries.Add(entry);
            if (_read.TryGetValue(section + "\n" + key, out string raw))
            {
                _reloading = true;
                try { entry.SetSerializedValue(raw); } catch (FormatException) { } finally { _reloading = false; }
            }
            Save();
            return entry;
        }

        /// <summary>Reads the file again; every setting whose value changed raises SettingChanged.</summary>
        public void Reload()
        {
            var read = new Dictionary<string, string>();
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            _read = read;
            _reloading = true;
            try
            {
                foreach (ConfigEntryBase e in _entries)
                    if (read.TryGetValue(e.Definition.Section + "\n" + e.Definition.Key, out string raw))
                        try { e.SetSerializedValue(raw); } catch (FormatException) { }
            }
            finally { _reloading = false; }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var w = new List<string>();
            if (_owner != null) w.Add($"## Settings of {_owner.Name} {_owner.Version} ({_owner.GUID})");
            var written = new HashSet<string>();
            foreach (var group in _entries.GroupBy(e => e.Definition.Section))
            {
                w.Add("");
                w.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group)
                {
                    w.Add("");
                    if (!string.IsNullOrEmpty(e.Description?.Description)) w.Add("## " + e.Description.Description.Replace("\n", "\n## "));
                    w.Add("# Setting type: " + e.SettingType.Name);
                    w.Add("# Default value: " + TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType));
                    if (e.Description?.AcceptableValues != null) w.Add(e.Description.AcceptableValues.ToDescriptionString());
                    w.Add(e.Definition.Key + " = " + e.GetSerializedValue());
                    written.Add(e.Definition.Section + "\n" + e.Definition.Key);
                }
            }
            foreach (var kv in _read.Where(kv => !written.Contains(kv.Key)))
            {
                string[] sk = kv.Key.Split('\n');
                w.Add("");
                w.Add("[" + sk[0] + "]");
                w.Add(sk[1] + " = " + kv.Value);
            }
            File.WriteAllLines(ConfigFilePath, w);
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (!_reloading) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }

    /// <summary>Settings as text and back, in invariant culture.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return value;
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
