// Stand-in for the BepInEx mod loader's plug-in API: BaseUnityPlugin, BepInPlugin, Paths,
// BepInEx.Configuration (a real .cfg file of [Section] and Key = value lines, read on start and
// written on Bind and on every change) and BepInEx.Logging (ManualLogSource, whose lines go to the
// engine's log as [Level:Source] message).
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Here this is settable so the host can aim it at its own folder. In BepInEx the setter is
        /// private and the loader fills it from its install root.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("A plug-in needs its BepInPlugin attribute.");
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Engine.Log(level.ToString(), SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq && eq > 0)
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing is not null) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_read.TryGetValue((section, key), out var text))
            {
                // BepInEx catches any parse failure and logs a warning that the setting will be
                // ignored. Here only FormatException is caught, and nothing is logged.
                try { entry.SetSilently((T)TomlValue.Parse(text, typeof(T))); }
                catch (FormatException) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var builder = new StringBuilder();
            // Sections are written in order of binding, where BepInEx sorts them. Keys that were
            // read but never bound are dropped here, while BepInEx keeps such orphaned entries.
            // The header, setting-type and default-value comment lines that BepInEx writes are
            // omitted.
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                builder.Append('[').Append(group.Key).Append(']').AppendLine();
                foreach (var entry in group)
                {
                    builder.AppendLine().Append("## ").AppendLine(entry.Description.Description);
                    if (entry.Description.AcceptableValues is not null)
                        builder.Append("# ").AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    // A bool is written as True or False and a string as it stands. BepInEx writes
                    // true or false and escapes strings.
                    builder.Append(entry.Key).Append(" = ").AppendLine(TomlValue.Write(entry.BoxedValue));
                }
                builder.AppendLine();
            }
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, builder.ToString());
        }
    }

    internal static class TomlValue
    {
        /// <summary>Floats get seven significant digits, as the loader's Mono runtime writes them.</summary>
        public static string Write(object value) => value switch
        {
            float single => single.ToString("G7", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        public static object Parse(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            SetSilently(defaultValue);
        }

        public override object BoxedValue => _value;

        public T Value
        {
            get => _value;
            set
            {
                if (!SetSilently(value)) return;
                // BepInEx also raises SettingChanged here. This stub has no such event.
                ConfigFile.Save();
            }
        }

        internal bool SetSilently(T value)
        {
            if (Description.AcceptableValues is not null) value = (T)Description.AcceptableValues.Clamp(value);
            if (EqualityComparer<T>.Default.Equals(_value, value)) return false;
            _value = value;
            return true;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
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
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Equal bounds pass here, whereas BepInEx throws unless the minimum is strictly below
            // the maximum.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("The maximum is below the minimum.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToDescriptionString() =>
            $"Acceptable value range: From {TomlValue.Write(MinValue)} to {TomlValue.Write(MaxValue)}";
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey);

        /// <summary>Text form: the main key, then each modifier, joined by " + ".</summary>
        public override string ToString() =>
            MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));

        /// <summary>
        /// An unknown key name throws here. BepInEx logs an error and returns an empty shortcut
        /// instead.
        /// </summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = str.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0 && k != "Not set")
                .Select(k => Enum.TryParse<KeyCode>(k, true, out var key) ? key : throw new FormatException($"Unknown key '{k}'.")).ToArray();
            return keys.Length == 0 ? default : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && ToString() == other.ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
