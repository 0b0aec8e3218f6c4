// Stand-in for BepInEx: the plug-in base class with its config file and log. ConfigFile reads
// `Key = Value` under `[Section]` from BepInEx/config/<GUID>.cfg and writes missing entries back.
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
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    /// <summary>
    /// Real BepInEx records the GUID and skips the plug-in when a hard dependency is absent; this
    /// stub ignores it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute { public BepInDependency(string guid) { } }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value only changes the field, whereas BepInEx raises SettingChanged and saves
        /// the file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly List<(string section, string key, string value, string description)> entries = new List<(string, string, string, string)>();

        public ConfigFile(string path)
        {
            this.path = path;
            var section = "";
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq && eq > 0)
                    entries.Add((section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim(), null));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // BepInEx returns the existing entry on a repeat bind; this makes a new one each time.
            var i = entries.FindIndex(e => e.section == section && e.key == key);
            var text = i >= 0 ? entries[i].value : Format(defaultValue);
            if (i >= 0) entries[i] = (section, key, text, description);
            else entries.Add((section, key, text, description));
            Save();
            T value;
            try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { value = defaultValue; }
            return new ConfigEntry<T> { Value = value };
        }

        private static string Format(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var e in group)
                {
                    lines.Add("");
                    if (e.description != null) lines.Add("## " + e.description);
                    lines.Add($"{e.key} = {e.value}");
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) => this.source = source;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{source}] {data}");
    }
}
