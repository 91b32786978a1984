// Stand-in for BepInEx's settings files: [Section] / Key = Value, read at start, missing keys written back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string Section, string Key), string> found = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    found[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The value in the file wins over the default; the file is then written again, so that a player finds every key.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice makes a second entry here, and Save writes
            // both; BepInEx instead hands back the entry it already holds for that section and
            // key.
            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (found.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            StringBuilder text = new StringBuilder();
            // Keys that no plugin has bound yet are kept as they were read.
            IEnumerable<(string Section, string Key, string Value, string Notes)> all = entries
                .Select(e => (e.Section, e.Key, e.GetSerializedValue(), e.Notes()))
                .Concat(found.Where(kv => !entries.Any(e => e.Section == kv.Key.Section && e.Key == kv.Key.Key))
                    .Select(kv => (kv.Key.Section, kv.Key.Key, kv.Value, "")));
            foreach (var section in all.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var e in section) text.Append(e.Notes).Append(e.Key).Append(" = ").Append(e.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string text);
        internal abstract string Notes();
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T defaultValue;
        private T value;

        public ConfigEntry(string section, string key, T defaultValue, ConfigDescription description) : base(section, key, description)
        {
            this.defaultValue = defaultValue;
            Value = defaultValue;
        }

        /// <summary>Out of its acceptable range, a value is brought back to the nearest bound.</summary>
        public T Value
        {
            get => value;
            // Setting Value writes nothing to disk here until the next Bind, unlike BepInEx, which
            // by default saves the file on every change of a value.
            set => this.value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        public override string GetSerializedValue() => Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>Enums are read by name; a value that can't be read leaves the default.</summary>
        public override void SetSerializedValue(string text)
        {
            try { Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
        }

        internal override string Notes()
        {
            StringBuilder notes = new StringBuilder();
            if (!string.IsNullOrEmpty(Description.Description)) notes.Append("## ").Append(Description.Description).Append('\n');
            notes.Append("# Setting type: ").Append(typeof(T).Name).Append('\n');
            notes.Append("# Default value: ").Append(Convert.ToString(defaultValue, CultureInfo.InvariantCulture)).Append('\n');
            if (typeof(T).IsEnum) notes.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(typeof(T)))).Append('\n');
            if (Description.AcceptableValues != null) notes.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            return notes.ToString();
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
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// A minimum that is not below the maximum is accepted as it is here, unlike BepInEx, which
        /// throws ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }
}
