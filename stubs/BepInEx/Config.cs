// Stand-in for BepInEx 5's configuration: entries bound to a .cfg file, read on Bind and written on change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// Only the stored text is refreshed; entries already bound keep their values, whereas
        /// BepInEx's Reload also updates them.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    stored[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            // Convert.ChangeType cannot read enums from text, so enum settings keep their defaults
            // here; BepInEx parses them with its TOML converters.
            if (stored.TryGetValue((section, key), out string text))
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { } // an unreadable value keeps the default
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue((section, key), out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        /// <summary>
        /// Only bound entries are written, so values read but never bound are lost on save, while
        /// BepInEx writes such orphaned entries back.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>();
            foreach (var group in entries.Values.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (ConfigEntryBase e in group)
                    lines.AddRange(new[] { "", "## " + e.Description.Description, $"{e.Key} = {Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)}" });
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description) { ConfigFile = file; Section = section; Key = key; Description = description; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public T DefaultValue { get; }
        public event EventHandler SettingChanged;
        public override object BoxedValue => value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description) : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            value = (T)(description.AcceptableValues?.Clamp(defaultValue) ?? defaultValue);
        }

        /// <summary>Set values are clamped to the acceptable values; a real change raises SettingChanged and saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                value = (T)(Description.AcceptableValues?.Clamp(value) ?? value);
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// A minimum that is not below the maximum is accepted here, unlike BepInEx, which throws
        /// an ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    /// <summary>A value outside the list is refused and replaced by the list's first value.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;
        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];
    }
}
