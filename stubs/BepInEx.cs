// Small working replacement for BepInEx 5, the plugin loader: the plugin attribute, a plugin's
// Logger (lines on the console) and Config (an editable file at BepInEx/config/<guid>.cfg).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped and kept nowhere here, unlike BepInEx, whose attribute
        /// parses it into a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source) { this.source = source; }

        public void LogInfo(object data) { Console.WriteLine($"[Info   :{source}] {data}"); }
        public void LogError(object data) { Console.WriteLine($"[Error  :{source}] {data}"); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        /// <summary>
        /// Setting Value here neither writes the file nor raises a SettingChanged event, unlike
        /// BepInEx, which by default saves the config file each time a bound value is set.
        /// </summary>
        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        // Values read from the file, by "section.key".
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, Func<string> Write)> bound =
            new List<(string, string, Func<string>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    saved[section + "." + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        // The file's value wins; a missing one is written with the default and its description.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = saved.TryGetValue(section + "." + key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            var entry = new ConfigEntry<T>(value);
            string Write() => $"## {description}\n# Setting type: {typeof(T).Name}\n" +
                $"# Default value: {Format(defaultValue)}\n{key} = {Format(entry.Value)}\n";
            bound.Add((section, key, Write));
            Save();
            return entry;
        }

        private static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, string.Concat(bound.GroupBy(item => item.Section).Select(group =>
                $"[{group.Key}]\n\n" + string.Join("\n", group.Select(item => item.Write())) + "\n")));
        }
    }
}
