/*
 * Stand-in for the mod loader (BepInEx): the plugin base class, its settings and its log, with only
 * the members the plugin calls. Not the loader itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInExResoniteShim;
using HarmonyLib;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string dependencyGuid)
        {
        }
    }
}

namespace BepInEx.NET.Common
{
    /// <summary>
    /// Its constructor does the loader's part: the log, the config file named after the plugin's
    /// GUID under BepInEx/config/ in the current folder, and a Harmony instance with that GUID.
    /// </summary>
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public Harmony HarmonyInstance { get; }

        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<ResonitePlugin>();
            Log = new ManualLogSource(info.GUID);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            HarmonyInstance = new Harmony(info.GUID);
        }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Settings kept in a file of sections, "## description" comments and "Key = value" lines.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries =
            new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }

        /// <summary>
        /// Reads the values the file holds; each is used when its entry is bound.
        /// </summary>
        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;

            var section = "";
            foreach (var line in File.ReadLines(path).Select(l => l.Trim()).Where(l => !l.StartsWith('#')))
            {
                var at = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line.Substring(1, line.Length - 2);
                else if (at > 0) saved[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
            }
        }

        /// <summary>
        /// Returns the entry already bound under the same section and key, else a new one holding
        /// the file's value or the default; a type with no TOML converter can't be bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var converter = TomlTypeConverter.GetConverter(typeof(T))
                ?? throw new ArgumentException($"No TOML converter for {typeof(T)}");

            var value = saved.TryGetValue((section, key), out var text)
                ? (T)converter.ConvertToObject(text, typeof(T))
                : defaultValue;
            var entry = new ConfigEntry<T>(this, section, key, value, description);
            entries.Add((section, key), entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes every bound entry under its section header.
        /// </summary>
        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.Values.GroupBy(e => e.Section))
            {
                text.Append($"[{section.Key}]\n");
                foreach (var entry in section)
                    text.Append($"\n## {entry.Description?.Description.Replace("\n", "\n## ")}\n{entry.Key} = {entry.ToText()}\n");
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        internal abstract string ToText();
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        /// <summary>
        /// Setting a changed value saves the file; an equal value changes nothing.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                file.Save();
            }
        }

        internal ConfigEntry(ConfigFile file, string section, string key, T value, ConfigDescription description)
            : base(section, key, description)
        {
            this.file = file;
            this.value = value;
        }

        internal override string ToText() => TomlTypeConverter.GetConverter(typeof(T)).ConvertToString(value, typeof(T));
    }

    public abstract class AcceptableValueBase
    {
    }

    public class ConfigDescription
    {
        public string Description { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags)
        {
            Description = description;
        }
    }

    public class TypeConverter
    {
        public Func<string, Type, object> ConvertToObject { get; set; }
        public Func<object, Type, string> ConvertToString { get; set; }
    }

    /// <summary>
    /// Turns setting values into the file's text and back: bool, int and enums by name are known,
    /// any other type needs AddConverter.
    /// </summary>
    public static class TomlTypeConverter
    {
        private static readonly Dictionary<Type, TypeConverter> Converters = new Dictionary<Type, TypeConverter>
        {
            [typeof(bool)] = new TypeConverter { ConvertToObject = (s, _) => bool.Parse(s), ConvertToString = (o, _) => o.ToString().ToLowerInvariant() },
            [typeof(int)] = new TypeConverter { ConvertToObject = (s, _) => int.Parse(s), ConvertToString = (o, _) => o.ToString() },
            [typeof(Enum)] = new TypeConverter { ConvertToObject = (s, t) => Enum.Parse(t, s), ConvertToString = (o, _) => o.ToString() },
        };

        public static void AddConverter(Type type, TypeConverter converter) => Converters[type] = converter;

        public static TypeConverter GetConverter(Type type)
            => Converters.GetValueOrDefault(type.IsEnum ? typeof(Enum) : type);
    }
}
