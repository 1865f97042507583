// Stand-in for BepInEx's configuration: a .cfg file of [Section] and Key = Value lines, read when
// it exists and written with the defaults when it does not; values outside a range are clamped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly bool _existed;
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>
        /// saveOnInit is ignored here. The file is written only by Bind, and only when it did not
        /// exist at construction, whereas BepInEx saves after each Bind by default.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            _existed = File.Exists(configPath);
            if (!_existed)
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0)
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(section, key, configDescription) { Value = defaultValue };
            if (_read.TryGetValue((section, key), out string text))
            {
                // Only a FormatException is caught, so an unknown enum name throws its
                // ArgumentException out of Bind. BepInEx logs a warning and keeps the default for
                // any value it cannot read.
                try { entry.Value = (T)Parse(text, typeof(T)); }
                catch (FormatException) { Console.WriteLine($"[Warning: BepInEx] {section}.{key}: '{text}' is not valid, the default is kept."); }
            }
            _entries.Add(entry);
            if (!_existed)
                Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            var lines = new List<string>();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{section.Key}]");
                lines.Add("");
                foreach (ConfigEntryBase e in section)
                {
                    lines.Add("## " + e.Description?.Description);
                    lines.Add($"{e.Key} = {Format(e.BoxedValue)}");
                    lines.Add("");
                }
            }
            File.WriteAllLines(_path, lines);
        }

        private static string Format(object value) => value is Color c
            ? string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f).ToString("X2")))
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>KeyCode by name, Color as hex RRGGBBAA (alpha optional), numbers in the invariant culture.</summary>
        private static object Parse(string text, Type type)
        {
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type != typeof(Color))
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            string hex = text.TrimStart('#');
            if (hex.Length != 6 && hex.Length != 8)
                throw new FormatException();
            float Channel(int i) => i * 2 < hex.Length ? int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f : 1f;
            return new Color(Channel(0), Channel(1), Channel(2), Channel(3));
        }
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

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public ConfigEntry(string section, string key, ConfigDescription description) : base(section, key, description) { }

        public T Value
        {
            get => _value;
            set => _value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        public override object BoxedValue => _value;
    }
}
