/*
 * Stand-in for BepInEx: the plug-in attributes, BaseUnityPlugin with its Logger and Config, the
 * console log source, a config file that is read and written in BepInEx's plain "key = value"
 * form, and a loader that starts the plug-ins of an assembly as BepInEx does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }

        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;
    }

    public static class Paths
    {
        /// <summary>BepInEx's config folder; the host sets it.</summary>
        public static string ConfigPath = "BepInEx/config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }

    namespace Bootstrap
    {
        public static class Chainloader
        {
            /// <summary>Adds every [BepInPlugin] class of the assembly to one manager object, which
            /// calls its Awake.</summary>
            public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
            {
                var manager = new GameObject("BepInEx_Manager");
                var plugins = new List<BaseUnityPlugin>();
                // Unlike BepInEx's chainloader, which finds plug-ins in the DLLs of its plugins
                // folder, orders them by their dependencies and skips those a loaded plug-in
                // declares incompatible, this stub adds every BepInPlugin subclass of one assembly
                // in the order GetTypes gives and ignores BepInIncompatibility.
                foreach (var type in assembly.GetTypes())
                {
                    if (!typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() == null) continue;
                    plugins.Add((BaseUnityPlugin)manager.AddComponent(type));
                }
                return plugins;
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        /// <summary>
        /// Prints straight to standard output, whereas BepInEx hands each log event to its
        /// registered listeners, such as its console and log file.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// BepInEx throws ArgumentNullException for a null description; this stub keeps the null
        /// and Save writes an empty "##" line for it.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// BepInEx's constructor throws when the minimum is not below the maximum; this one accepts
        /// any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description)
        {
            _file = file;
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                var v = Clamp(value);
                if (Equals(v, _value)) return;
                _value = v;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => _value; set => Value = (T)value; }

        internal void Load(T value) => _value = Clamp(value);

        private T Clamp(T value) =>
            Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    /// <summary>One .cfg file: read when opened, written whenever an entry is bound or changed.</summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // BepInEx returns the already bound entry when the same section and key are bound
            // again; this stub creates a second entry each time, so Save writes that key twice.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_stored.TryGetValue((section, key), out var text))
            {
                try { entry.Load(Parse<T>(text)); }
                catch (Exception) { Console.WriteLine($"[Warning:BepInEx] {ConfigFilePath}: '{key}' has an unreadable value '{text}', using the default."); }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static T Parse<T>(string text)
        {
            if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in Sections())
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group.Value)
                {
                    sb.Append("## ").Append(e.Description?.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.DefaultValue.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(Format(e.DefaultValue)).Append('\n');
                    if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    if (e.DefaultValue is Enum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.DefaultValue.GetType()))).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Format(e.BoxedValue)).Append("\n\n");
                }
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private SortedDictionary<string, List<ConfigEntryBase>> Sections()
        {
            var sections = new SortedDictionary<string, List<ConfigEntryBase>>(StringComparer.Ordinal);
            foreach (var e in _entries)
            {
                if (!sections.TryGetValue(e.Section, out var list)) sections[e.Section] = list = new List<ConfigEntryBase>();
                list.Add(e);
            }
            return sections;
        }

        private static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
