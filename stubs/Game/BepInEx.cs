// Stand-in for the BepInEx mod loader: only the members this project calls. The real loader cannot be had
// here; this one keeps a real .cfg file and writes log lines to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public static class Paths
    {
        /// <summary>
        /// A path relative to the working directory here, whereas BepInEx's Paths.ConfigPath is the
        /// config folder inside the game's BepInEx folder.
        /// </summary>
        public static string ConfigPath = "config";
    }

    // The loader creates the plugin and gives it its config file, <GUID>.cfg in the config folder, and a logger.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // Values are kept in the file as plain text: bool, int, string and enum names.
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text.Trim());
            if (type == typeof(int)) return int.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            // Only string, bool, int and enums convert here; the BepInEx converter also handles
            // types such as float and double.
            throw new NotSupportedException("No converter for " + type.Name + ".");
        }
    }

    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        // Text that does not convert leaves the value as it is.
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(text, SettingType); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            // This stub only saves the file; BepInEx's setter also clamps the value to the entry's
            // acceptable values and raises SettingChanged.
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // A real .cfg file: [Section] headers and "Key = value" lines, read when it opens and written on every change.
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _fromFile = new();
        private readonly List<ConfigEntryBase> _entries = new();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; }

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            // Here the second argument becomes SaveOnConfigSet; in BepInEx it only requests a save
            // when the file opens, and SaveOnConfigSet is a separate property that defaults to
            // true.
            SaveOnConfigSet = saveOnInit;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var eq = line.IndexOf('=');
                if (eq > 0) _fromFile[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntryBase this[string section, string key]
        {
            get
            {
                foreach (var entry in _entries)
                    if (entry.Definition.Section == section && entry.Definition.Key == key) return entry;
                return null;
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry in this stub, whereas BepInEx
        /// returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            if (_fromFile.TryGetValue(section + "\n" + key, out var text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            if (!SaveOnConfigSet) return;
            var sb = new StringBuilder();
            string section = null;
            foreach (var entry in _entries.OrderBy(e => e.Definition.Section, StringComparer.Ordinal))
            {
                if (entry.Definition.Section != section)
                {
                    section = entry.Definition.Section;
                    sb.Append('[').Append(section).Append("]\n\n");
                }
                sb.Append("## ").Append(entry.Description).Append('\n');
                sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
                sb.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
