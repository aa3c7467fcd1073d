// Stand-in for BepInEx: the plug-in attributes and base class, log sources, and ConfigFile with
// its entries (Bind really binds, a set value fires SettingChanged, Save/Reload write and read
// the file, Reload fires ConfigReloaded), and the chainloader's list of loaded plug-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Set by the chainloader just before it adds the plug-in component.</summary>
        internal static BepInPlugin Loading;
        protected BaseUnityPlugin()
        {
            // A type without BepInPlugin falls back to its type name for the log source and config
            // file in this stub; BepInEx refuses to construct such a plug-in and throws.
            BepInPlugin meta = Loading ?? (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = Logging.Logger.CreateLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// A temporary folder that anyone may reassign; in BepInEx, ConfigPath is the config folder
        /// under the BepInEx root, set at startup and not publicly settable.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "winemaking-host", "config");
        public static string PluginPath { get; set; } = AppContext.BaseDirectory;
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel level, object data) => Logger.Write(this, level, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        /// <summary>Every line logged, as "[Level:Source] text".</summary>
        public static readonly List<string> Lines = new();
        /// <summary>Called with each line (the example prints them).</summary>
        public static event Action<string> LineLogged;
        public static ManualLogSource CreateLogSource(string name) => new(name);
        internal static void Write(ManualLogSource source, LogLevel level, object data)
        {
            string line = $"[{level,-7}:{source.SourceName,10}] {data}";
            Lines.Add(line);
            LineLogged?.Invoke(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>();
        }
        public static ConfigDescription Empty { get; } = new("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T min, T max) : base(typeof(T))
        {
            if (max.CompareTo(min) < 0) throw new ArgumentException("maxValue has to be higher than minValue");
            MinValue = min; MaxValue = max;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// An empty list is accepted in this stub, and Clamp on an invalid value then fails on
        /// AcceptableValues[0]; BepInEx throws ArgumentException in the constructor when no values
        /// are given.
        /// </summary>
        public AcceptableValueList(params T[] values) : base(typeof(T)) { AcceptableValues = values; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T t && AcceptableValues.Any(v => v.Equals(t));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        public void SetSerializedValue(string value)
        {
            try
            {
                // Only enums and types that Convert.ChangeType handles parse here; BepInEx reads
                // values through its TOML type converter, which also covers types registered with
                // it.
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value.Trim(), true)
                    : Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
            {
                UnityEngine.Debug.LogWarning($"config {Definition}: bad value '{value}'");
            }
        }
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription description)
            : base(file, def, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) ReadFile();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public IEnumerable<ConfigDefinition> Keys => _entries.Keys;
        public int Count => _entries.Count;
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, description);
        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription description = null)
        {
            // This stub binds any T; BepInEx throws ArgumentException when its TOML converter has
            // no conversion for the type.
            if (_entries.TryGetValue(def, out ConfigEntryBase old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            _entries[def] = entry;
            if (_orphans.Remove(def, out string text))
            {
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(text);
                SaveOnConfigSet = save;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var section in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key))
            {
                w.WriteLine($"[{section.Key}]");
                w.WriteLine();
                foreach (ConfigEntryBase e in section)
                {
                    // Only the description, default and value are written; BepInEx's file also has
                    // a header and, per entry, the setting type and the acceptable values or
                    // range.
                    foreach (string l in e.Description.Description.Split('\n')) w.WriteLine("## " + l);
                    w.WriteLine($"# Default value: {Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)}");
                    w.WriteLine($"{e.Definition.Key} = {e.GetSerializedValue()}");
                    w.WriteLine();
                }
            }
        }

        public void Reload()
        {
            ReadFile();
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        private void ReadFile()
        {
            string section = "";
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out ConfigEntryBase e)) e.SetSerializedValue(value);
                else _orphans[def] = value;
            }
            SaveOnConfigSet = save;
        }
    }
}
