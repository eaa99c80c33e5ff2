// Stand-in for the mod loader (BepInEx): the plugin attribute, and the plugin base class with the
// config file and log that the loader hands each plugin it starts.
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
        /// <summary>
        /// Version is dropped here, whereas BepInEx keeps it in the attribute's Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here raises no SettingChanged event and writes nothing to the file, unlike
        /// BepInEx's entry.
        /// </summary>
        public T Value { get; set; }
    }

    // An INI-like file: [Section], then "Key = value" under "## description" comments.
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> inFile = new Dictionary<(string, string), string>();
        readonly List<(string section, string key, string description, string defaultValue, Func<string> value)> entries =
            new List<(string, string, string, string, Func<string>)>();

        public ConfigFile(string configPath)
        {
            path = Path.GetFullPath(configPath);
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) inFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        // The value in the file when it is there; else the default, and the file is written.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            bool found = inFile.TryGetValue((section, key), out var text);
            // Text that Convert cannot read throws here, while BepInEx logs a warning and keeps
            // the default.
            if (found) entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            entries.Add((section, key, description, Text(defaultValue), () => Text(entry.Value)));
            if (!found) Save();
            return entry;
        }

        static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var w = new StreamWriter(path))
                foreach (var section in entries.GroupBy(e => e.section))
                {
                    w.WriteLine($"[{section.Key}]\n");
                    foreach (var e in section) w.WriteLine($"## {e.description}\n# Default value: {e.defaultValue}\n{e.key} = {e.value()}\n");
                }
        }
    }
}
