// Stand-in for the BepInEx mod loader: plug-in attributes, the plug-in base class with its config
// file and log source, the config file on disk ([Section] / Key = value, read at Bind, written
// back on change), and loading a plug-in onto a GameObject as the loader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are dropped here, while BepInEx keeps the GUID and flags on the attribute
        /// and uses them to order plug-ins and to refuse one whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        /// <summary>Where the loader keeps plug-in config files: BepInEx/config under the game's folder.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }

    public static class Chainloader
    {
        /// <summary>Adds the plug-in to the loader's lasting GameObject, so its Awake runs.</summary>
        public static T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info }
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        internal ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data?.ToString());
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
    public static class Logger
    {
        /// <summary>Every line written, as printed.</summary>
        public static readonly List<string> Lines = new();
        public static ManualLogSource CreateLogSource(string name) => new(name);
        internal static void Write(LogLevel level, string source, string message)
        {
            var line = $"[{level,-7}:{source,10}] {message}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }
    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped here, unlike BepInEx, which keeps them in the description's Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
    }
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This stub does not check that the minimum lies below the maximum, while BepInEx throws
        /// an ArgumentException in that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description, object defaultValue)
        { ConfigFile = file; Definition = definition; Description = description; DefaultValue = defaultValue; }
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(file, definition, description, defaultValue) { value = Clamp(defaultValue); }
        T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
        public T Value
        {
            get => value;
            set { this.value = Clamp(value); if (ConfigFile.SaveOnConfigSet) ConfigFile.Save(); }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), string> stored = new();
        readonly List<ConfigEntryBase> entries = new();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }
        public void Reload()
        {
            stored.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    stored[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
                }
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // If the same section and key are already bound with another type, this stub makes and
            // adds a second entry, whereas BepInEx throws an ArgumentException for the clashing
            // type.
            if (entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            entries.Add(entry);
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try { if (stored.TryGetValue((section, key), out var text)) entry.Value = Read<T>(text); }
            catch (FormatException) { }
            finally { SaveOnConfigSet = save; }
            Save();
            return entry;
        }
        static T Read<T>(string text) => typeof(T) == typeof(bool) ? (T)(object)bool.Parse(text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        public void Save()
        {
            foreach (var e in entries) stored[(e.Definition.Section, e.Definition.Key)] = Write(e.BoxedValue);
            var lines = new List<string>();
            foreach (var section in stored.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                lines.Add($"[{section}]"); lines.Add("");
                foreach (var ((s, key), text) in stored.Where(p => p.Key.Item1 == section))
                {
                    var entry = entries.FirstOrDefault(e => e.Definition.Section == s && e.Definition.Key == key);
                    if (entry != null)
                    {
                        lines.Add("## " + entry.Description.Description);
                        lines.Add("# Setting type: " + entry.BoxedValue.GetType().Name);
                        lines.Add("# Default value: " + Write(entry.DefaultValue));
                        if (entry.Description.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    lines.Add($"{key} = {text}"); lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
