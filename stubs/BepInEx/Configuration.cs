// Stand-in for the BepInEx mod loader (BepInEx.Configuration namespace): written from the plug-in's calls; not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();

        internal static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("the list is empty", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Accepted values: " + string.Join(", ", AcceptableValues.Select(x => Format(x)));
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("the range ends below its start");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override bool IsValid(object value) => value is T && MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Range: {Format(MinValue)} to {Format(MaxValue)}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        internal string Section { get; }
        internal string Key { get; }
        internal ConfigDescription Description { get; }
        internal abstract Type SettingType { get; }
        internal abstract string SerializedValue { get; }

        internal static string Serialize(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            try
            {
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(bool)) value = bool.Parse(text);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException)
            {
                value = null;
                return false;
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        internal T DefaultValue { get; }
        internal override Type SettingType => typeof(T);
        internal override string SerializedValue => Serialize(_value);

        /// <summary>
        /// Read-only in this stub; BepInEx's Value also has a setter that clamps the new value,
        /// raises SettingChanged and can save the file.
        /// </summary>
        public T Value => _value;

        /// <summary>A value read from the file that does not parse or is not acceptable gives the default.</summary>
        internal void LoadSerialized(string text)
        {
            AcceptableValueBase acceptable = Description?.AcceptableValues;
            // A parsed value outside the accepted values gives the default here, whereas BepInEx
            // clamps it into a range or, for a list, takes the list's first value.
            if (TryParse(text, typeof(T), out object parsed) && (acceptable == null || acceptable.IsValid(parsed)))
                _value = (T)parsed;
            else
                _value = DefaultValue;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string Section, string Key), string> _orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (System.IO.File.Exists(ConfigFilePath)) Read();
        }

        public string ConfigFilePath { get; }

        private void Read()
        {
            string section = "";
            foreach (string rawLine in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                _orphans[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new ArgumentException($"The setting [{section}] {key} is already bound with type {existing.SettingType.Name}");
            }
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (_orphans.TryGetValue((section, key), out string text))
            {
                entry.LoadSerialized(text);
                _orphans.Remove((section, key));
            }
            _entries[(section, key)] = entry;
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            var sections = _entries.Keys.Select(k => k.Section).Concat(_orphans.Keys.Select(k => k.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine($"[{section}]");
                text.AppendLine();
                foreach (ConfigEntryBase entry in _entries.Values.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    // Entries get only description and accepted-value lines here; BepInEx also
                    // writes a file header and each setting's type and default value.
                    if (!string.IsNullOrEmpty(entry.Description?.Description))
                        text.AppendLine("# " + entry.Description.Description.Replace("\n", "\n# "));
                    if (entry.Description?.AcceptableValues != null)
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine($"{entry.Key} = {entry.SerializedValue}");
                    text.AppendLine();
                }
                foreach (var orphan in _orphans.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                {
                    text.AppendLine($"{orphan.Key.Key} = {orphan.Value}");
                    text.AppendLine();
                }
            }
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
