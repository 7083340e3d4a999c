// Stand-in for the BepInEx mod loader's configuration (BepInEx.Configuration): config files of [Section] and Key = value lines, bound entries and value ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly bool saveOnBind;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            saveOnBind = saveOnInit;
            Read();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entries.Add(entry);
            // Each call adds a new entry even for a section and key already bound; BepInEx instead
            // returns the existing entry.
            if (stored.TryGetValue(section + "\n" + key, out string text)) entry.SetText(text);
            if (saveOnBind) Save();
            return entry;
        }

        void Read()
        {
            stored.Clear();
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    stored[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        internal void Save()
        {
            StringBuilder text = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase entry in entries)
            {
                if (entry.Section != section) text.Append("[").Append(section = entry.Section).AppendLine("]").AppendLine();
                text.Append("## ").AppendLine(entry.Description.Description);
                text.Append("# Default value: ").AppendLine(entry.Text(entry.DefaultValue));
                if (entry.Description.AcceptableValues != null) text.Append("# Acceptable value range: ").AppendLine(entry.Description.AcceptableValues.Describe());
                text.Append(entry.Key).Append(" = ").AppendLine(entry.Text(entry.BoxedValue)).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultValue;
        internal abstract object BoxedValue { get; }
        internal abstract void SetText(string text);

        internal string Text(object value) => value is float f ? f.ToString(CultureInfo.InvariantCulture) : value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            File = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return value; }
            set
            {
                T clamped = Clamp(value);
                if (Equals(clamped, this.value)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                File.Save();
            }
        }

        internal override object BoxedValue => value;

        internal override void SetText(string text)
        {
            try
            {
                Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                // A value that does not parse keeps the entry as it was, as the loader does.
            }
        }

        T Clamp(T candidate) => Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // The tags are dropped here, whereas BepInEx keeps them in the description's Tags.
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T minimum, maximum;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            minimum = minValue;
            maximum = maxValue;
        }

        internal override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(minimum) < 0 ? minimum : v.CompareTo(maximum) > 0 ? maximum : v;
        }

        internal override string Describe() => "From " + Convert.ToString(minimum, CultureInfo.InvariantCulture) + " to " + Convert.ToString(maximum, CultureInfo.InvariantCulture);
    }
}
