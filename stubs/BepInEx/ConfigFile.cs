// Stand-in for BepInEx 5's configuration: the <GUID>.cfg file in BepInEx's own text format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public string ConfigFilePath { get; }
        // Keys read from the file that no Bind claimed yet: kept and written back.
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any T is bound here, while BepInEx throws for a type its TomlTypeConverter has no
        /// converter for.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out var saved))
            {
                entry.SetSerializedValue(saved);
                OrphanedEntries.Remove(definition);
            }
            Save();
            return entry;
        }

        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2) continue;
                var definition = new ConfigDefinition(section, split[0].Trim());
                if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(split[1].Trim());
                else OrphanedEntries[definition] = split[1].Trim();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var w = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
            if (owner != null)
            {
                w.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                w.WriteLine($"## Plugin GUID: {owner.GUID}");
                w.WriteLine();
            }
            var all = entries.Select(x => (def: x.Key, entry: x.Value, value: x.Value.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(x => (def: x.Key, entry: (ConfigEntryBase)null, value: x.Value)));
            foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(x => x.Key))
            {
                w.WriteLine($"[{section.Key}]");
                foreach (var s in section)
                {
                    w.WriteLine();
                    s.entry?.WriteDescription(w);
                    w.WriteLine($"{s.def.Key} = {s.value}");
                }
                w.WriteLine();
            }
        }

        /// <summary>
        /// This only saves, while BepInEx's ConfigFile also raises its own SettingChanged event and
        /// saves only while SaveOnConfigSet is true.
        /// </summary>
        internal void OnSettingChanged() => Save();
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Any section or key text is accepted here, while BepInEx's ConfigDefinition throws when
        /// either holds characters such as =, [, ], a quote, a tab or a newline.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section?.GetHashCode() ?? 0) * 397 ^ (Key?.GetHashCode() ?? 0);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    /// <summary>
    /// This stub has only Clamp and the description line, while BepInEx's base also carries an
    /// IsValid check and the value type, which the setting's type must match or the entry
    /// constructor throws.
    /// </summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => ToToml(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = FromToml(value, SettingType); }
            catch (Exception e) { log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }

        internal void WriteDescription(StreamWriter w)
        {
            if (!string.IsNullOrEmpty(Description.Description)) w.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + ToToml(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) w.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }

        // BepInEx's TomlTypeConverter for the types the mods bind: enums by name, bools lower case, numbers invariant.
        static string ToToml(object value, Type type)
            => type == typeof(bool) ? value.ToString().ToLowerInvariant()
            : type == typeof(string) ? Regex.Replace((string)value, "[\\\\\"\n\r\t]", m => m.Value switch { "\n" => @"\n", "\r" => @"\r", "\t" => @"\t", var c => "\\" + c })
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        static object FromToml(string text, Type type)
            => type.IsEnum ? Enum.Parse(type, text, true)
            : type == typeof(string) ? Regex.Replace(text, @"\\(.)", m => m.Groups[1].Value switch { "n" => "\n", "r" => "\r", "t" => "\t", var c => c })
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => value = Clamp(defaultValue);

        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.OnSettingChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }
}
