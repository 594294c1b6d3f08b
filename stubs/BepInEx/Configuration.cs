// Stand-in for BepInEx's configuration: only what Cartografo calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        /// <summary>
        /// Any section or key is accepted here. BepInEx's ConfigDefinition throws ArgumentException
        /// when either contains characters such as '=', '[', ']' or a newline, which would break
        /// the file's format.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check that minValue lies below maxValue; BepInEx throws ArgumentException in
        /// that case. Here a reversed range of 10 to 5 clamps 7 to 10 and 12 to 5.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigEntryBase.Write(MinValue) + " to " + ConfigEntryBase.Write(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Write(BoxedValue);

        /// <summary>Parses text as written in the file (invariant culture); unreadable text leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            // Only FormatException is swallowed here. An unknown enum name (ArgumentException from
            // Enum.Parse) or an out-of-range number (OverflowException from Convert.ChangeType)
            // escapes from Reload. BepInEx catches any exception, logs a warning and keeps the old
            // value.
            try
            {
                BoxedValue = Read(value, SettingType);
            }
            catch (FormatException)
            {
            }
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        internal static string Write(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? "";
            }
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '\\' && i + 1 < text.Length)
                    {
                        c = text[++i];
                        c = c == 'n' ? '\n' : c == 'r' ? '\r' : c;
                    }
                    sb.Append(c);
                }
                return sb.ToString();
            }
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>Clamped; a real change saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get => value;
            set
            {
                T novo = (T)ClampValue(value);
                if (Equals(this.value, novo)) return;
                this.value = novo;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        /// <summary>Sets the value read from the file without saving or raising events.</summary>
        internal void Load(string text)
        {
            // This has the same narrow catch as SetSerializedValue, so an unparsable enum or
            // out-of-range number found in the file escapes from Bind, unlike BepInEx, which logs
            // it and keeps the default.
            try
            {
                value = (T)ClampValue(Read(text, typeof(T)));
            }
            catch (FormatException)
            {
            }
        }
    }

    /// <summary>A .cfg file: read when created, written whole on every Bind and value change.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values in the file that no Bind has claimed yet, by "section\0key".
        private readonly Dictionary<string, string> orphans = new Dictionary<string, string>();
        private readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntryBase this[string section, string key] =>
            entries.First(e => e.Definition.Section == section && e.Definition.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existente = entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existente != null) return (ConfigEntry<T>)existente;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (orphans.TryGetValue(section + "\0" + key, out string text))
            {
                orphans.Remove(section + "\0" + key);
                entry.Load(text);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file again: bound entries take its values (raising SettingChanged on a change).</summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int igual = line.IndexOf('=');
                if (igual < 0) continue;
                string key = line.Substring(0, igual).Trim(), value = line.Substring(igual + 1).Trim();
                var entry = entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
                if (entry != null) entry.SetSerializedValue(value);
                else orphans[section + "\0" + key] = value;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
                sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version)
                  .Append("\n## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
            var linhas = entries.Select(e => (e.Definition.Section, e.Definition.Key, Entry: e, Text: e.GetSerializedValue()))
                .Concat(orphans.Select(o => (Section: o.Key.Split('\0')[0], Key: o.Key.Split('\0')[1], Entry: (ConfigEntryBase)null, Text: o.Value)));
            foreach (var secao in linhas.GroupBy(l => l.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(secao.Key).Append("]\n\n");
                foreach (var l in secao)
                {
                    if (l.Entry != null)
                    {
                        foreach (string d in l.Entry.Description.Description.Split('\n'))
                            sb.Append("## ").Append(d.TrimEnd('\r')).Append('\n');
                        sb.Append("# Setting type: ").Append(l.Entry.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(ConfigEntryBase.Write(l.Entry.DefaultValue)).Append('\n');
                        if (l.Entry.Description.AcceptableValues != null)
                            sb.Append(l.Entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    sb.Append(l.Key).Append(" = ").Append(l.Text).Append("\n\n");
                }
            }
            string pasta = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
