// Stand-in for the BepInEx configuration file: settings kept in a plain "[Section]" /
// "Key = Value" file, read again whenever the file on disk changes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reading any entry's Value here rereads the file once its write time has changed, so edits on
    /// disk take effect without a call; BepInEx rereads the file only when Reload is called.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private DateTime readStamp;

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            Read();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // A second Bind with the same section and key adds another entry, and both are written
            // out; BepInEx returns the entry already bound instead.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (fileValues.TryGetValue(entry.FullKey, out var text))
                entry.SetSerialized(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        internal void ReloadIfChanged()
        {
            if (!File.Exists(ConfigFilePath) || File.GetLastWriteTimeUtc(ConfigFilePath) == readStamp)
                return;
            Read();
            foreach (var entry in entries)
                if (fileValues.TryGetValue(entry.FullKey, out var text))
                    entry.SetSerialized(text);
        }

        private void Read()
        {
            fileValues = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath))
                return;
            readStamp = File.GetLastWriteTimeUtc(ConfigFilePath);
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0)
                    fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            string section = null;
            foreach (var entry in entries.OrderBy(e => e.Section, StringComparer.Ordinal))
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    text.Append('[').Append(section).Append("]\n\n");
                }
                if (!string.IsNullOrEmpty(entry.Description.Description))
                    text.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                text.Append("# Default value: ").Append(entry.Serialize(entry.DefaultValue)).Append('\n');
                text.Append(entry.Key).Append(" = ").Append(entry.Serialize(entry.BoxedValue)).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
            readStamp = File.GetLastWriteTimeUtc(ConfigFilePath);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("", null);
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        internal string FullKey => Section + "\n" + Key;
        public abstract object BoxedValue { get; }
        internal abstract void SetSerialized(string text);

        internal string Serialize(object value)
        {
            if (value is bool flag)
                return flag ? "true" : "false";
            return value is IFormattable formattable && !(value is Enum)
                ? formattable.ToString(null, CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get
            {
                ConfigFile.ReloadIfChanged();
                return value;
            }
            set
            {
                this.value = Clamp(value);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue => value;

        internal override void SetSerialized(string text)
        {
            try
            {
                object parsed = typeof(T).IsEnum
                    ? Enum.Parse(typeof(T), text, true)
                    : TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
                value = Clamp((T)parsed);
            }
            catch (Exception)
            {
                // An unreadable value keeps the current one, as the loader does.
            }
        }

        private T Clamp(T candidate)
        {
            return Description.AcceptableValues is AcceptableValueRange<T> range ? range.Clamp(candidate) : candidate;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, object acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public object AcceptableValues { get; }
    }

    public class AcceptableValueRange<T>
    {
        /// <summary>
        /// Nothing here checks that the minimum is below the maximum; BepInEx throws an
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public T Clamp(T value)
        {
            var comparer = Comparer<T>.Default;
            if (comparer.Compare(value, MinValue) < 0)
                return MinValue;
            return comparer.Compare(value, MaxValue) > 0 ? MaxValue : value;
        }
    }
}
