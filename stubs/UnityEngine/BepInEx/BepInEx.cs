// Stand-in of the plug-in loader's API (plug-in base class, config file and entries, log sources), written from the
// plug-in's callers (not the real loader). Config values persist to "[Section]" / "Key = value" files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    // Driver: where plug-in config files go (a host or test may point it elsewhere before loading a plug-in).
    public static partial class Paths
    {
        /// <summary>
        /// The folder lies under the system temp directory here and can be set by anyone, unlike
        /// BepInEx, where the loader sets ConfigPath to the config folder inside its own directory
        /// and callers cannot change it.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "standin-loader", "config");
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// A plug-in class without the BepInPlugin attribute still gets a log source and a config
        /// file named after its type here, unlike BepInEx, which throws when the attribute is
        /// missing; the config file is also saved at once, where BepInEx passes false for
        /// saveOnInit.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().FullName) + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        readonly Dictionary<(string section, string key), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values read from the file, including keys no plug-in has bound (kept when saving).
        readonly Dictionary<(string section, string key), string> loaded = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Load();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description, null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.TryGetValue((section, key), out var old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (loaded.TryGetValue((section, key), out string raw)) entry.SetSerialized(raw);
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        void Load()
        {
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) loaded[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            var values = new Dictionary<(string section, string key), string>(loaded);
            foreach (var e in entries) values[e.Key] = e.Value.Serialized();
            // The text starts straight with the first section here, where BepInEx first writes a
            // header naming the owning plug-in, its version and its GUID.
            var sb = new StringBuilder();
            foreach (var group in values.GroupBy(v => v.Key.section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var v in group.OrderBy(v => v.Key.key, StringComparer.Ordinal))
                {
                    if (entries.TryGetValue(v.Key, out var e))
                    {
                        foreach (string d in (e.Description.Description ?? "").Split('\n').Where(d => d.Length > 0)) sb.Append("## ").Append(d).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(ConfigEntryBase.Serialize(e.DefaultBoxed)).Append('\n');
                        if (e.Description.AcceptableValues != null) sb.Append("# ").Append(e.Description.AcceptableValues.Describe()).Append('\n');
                    }
                    sb.Append(v.Key.key).Append(" = ").Append(v.Value).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        // Like the loader's save-on-set: a changed value is written at once, then SettingChanged is raised.
        internal void OnChanged(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }

    public abstract partial class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; SettingType = settingType; Description = description ?? new ConfigDescription("", null);
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public ConfigDescription Description { get; }
        internal abstract object DefaultBoxed { get; }
        internal abstract string Serialized();
        internal abstract void SetSerialized(string raw);

        internal static string Serialize(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            string s => s.Replace("\\", "\\\\").Replace("\n", "\\n"),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString()
        };

        internal static object Deserialize(string raw, Type t)
        {
            if (t == typeof(string)) return raw.Replace("\\n", "\n").Replace("\\\\", "\\");
            if (t.IsEnum) return Enum.Parse(t, raw, true);
            return Convert.ChangeType(raw, t, CultureInfo.InvariantCulture);
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), description)
        {
            DefaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        internal T DefaultValue { get; }
        internal override object DefaultBoxed => DefaultValue;

        public T Value
        {
            get => value;
            set
            {
                T v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, this.value)) return;
                this.value = v;
                ConfigFile.OnChanged(this);
            }
        }

        T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
        internal override string Serialized() => Serialize(value);

        // A value the file cannot give as T leaves the default in place.
        internal override void SetSerialized(string raw)
        {
            // A value that fails to parse or convert is dropped without a word here, unlike
            // BepInEx, which logs a warning for it.
            try { value = Clamp((T)Deserialize(raw, typeof(T))); } catch (Exception) { }
        }
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract partial class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be at least minValue");
            MinValue = minValue; MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        internal override string Describe() => "Acceptable value range: From " + ConfigEntryBase.Serialize(MinValue) + " to " + ConfigEntryBase.Serialize(MaxValue);
    }

    public sealed partial class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }
}

namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Logger.Write("Info", SourceName, data);
        public void LogWarning(object data) => Logger.Write("Warning", SourceName, data);
        public void LogError(object data) => Logger.Write("Error", SourceName, data);
    }

    // Driver: every logged line, "[Level:Source] message", kept for hosts and tests; also echoed to the console.
    public static partial class Logger
    {
        public static readonly List<string> Lines = new List<string>();
        public static bool EchoToConsole { get; set; } = true;

        internal static void Write(string level, string source, object data)
        {
            string line = "[" + level + ":" + source + "] " + data;
            lock (Lines) Lines.Add(line);
            if (EchoToConsole) Console.Out.WriteLine(line);
        }
    }
}
