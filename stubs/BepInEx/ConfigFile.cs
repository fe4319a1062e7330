// Stand-in for BepInEx 5's configuration and logging (BepInEx.Configuration, BepInEx.Logging): a
// .cfg file of "[Section]" headers and "Key = value" lines, read when the file is opened and written
// on every Bind, and log sources that print each line with its level and source.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string Section, string Key), string> _values = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string Section, string Key), (string Description, Func<string> Value)> _entries =
            new Dictionary<(string, string), (string, Func<string>)>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        /// <summary>
        /// Binding a section and key that is already bound makes a new entry and replaces the old
        /// one here, whereas BepInEx returns the entry already bound for them.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(defaultValue);
            if (_values.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text.Trim());
                }
                catch (Exception)
                {
                    // A value that does not parse keeps the default, and the file is rewritten with it.
                }
            }
            _entries[(section, key)] = (description, () => Convert.ToString(entry.Value, System.Globalization.CultureInfo.InvariantCulture));
            Save();
            return entry;
        }

        private void Read()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    _values[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        private void Save()
        {
            foreach (var bound in _entries) _values[bound.Key] = bound.Value.Value();
            var text = new StringBuilder();
            foreach (var section in _values.Keys.GroupBy(k => k.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var key in section)
                {
                    if (_entries.TryGetValue(key, out var entry)) text.Append("## ").AppendLine(entry.Description);
                    text.Append(key.Key).Append(" = ").AppendLine(_values[key]).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Setting Value here writes nothing and raises no event, unlike BepInEx, which raises
        /// SettingChanged and saves the file when SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{_sourceName,10}] {data}");
    }
}
