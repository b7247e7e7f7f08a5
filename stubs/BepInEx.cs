// Stand-in for the plug-in loader BepInEx: the plug-in attribute, the base class with its config file
// and logger. Written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
    /// <summary>
    /// Settable here so the host can choose the folder. In BepInEx it has no public setter and
    /// comes from the install folder.
    /// </summary>
    public static class Paths { public static string ConfigPath = Path.Combine("BepInEx", "config"); }
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg")); Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source; public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Messages go straight to the console here, while BepInEx hands them to its registered log
        /// listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // "[Section]" lines and "Key = value" lines, read when a key is bound and written whenever a value is set.
    public class ConfigFile
    {
        readonly string path; readonly Dictionary<string, string> saved = new(); readonly List<ConfigEntryBase> entries = new();
        public ConfigFile(string path)
        {
            this.path = path; string section = "";
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
                    if (line.StartsWith("[")) section = line.Trim('[', ']');
                    else if (!line.StartsWith("#") && line.Split('=', 2) is { Length: 2 } pair) saved[section + "." + pair[0].Trim()] = pair[1].Trim();
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key again adds a second entry in this stub, so the key
            // is written twice. BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, description); entries.Add(entry); T value = defaultValue;
            if (saved.TryGetValue(section + "." + key, out var text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            entry.Value = value; return entry;
        }
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(g => new[] { $"[{g.Key}]" }
                .Concat(g.SelectMany(e => new[] { "## " + e.Description.Description, $"{e.Key} = {Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)}" })).Append("")));
        }
    }
    public class ConfigDescription
    {
        public string Description; public AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }
    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue, MaxValue;
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile; public string Section, Key; public ConfigDescription Description;
        public abstract object BoxedValue { get; }
    }
    public class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, ConfigDescription description) { ConfigFile = file; Section = section; Key = key; Description = description; }
        public override object BoxedValue => value;
        public T Value
        {
            get => value;
            set { this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); ConfigFile.Save(); }
        }
    }
}
