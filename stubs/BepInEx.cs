// Stand-in for BepInEx, the mod loader: the plugin attribute and base class, a log source that
// prints to the console, the plain config file, and the loader's part that makes its manager
// GameObject and adds a plugin type to it.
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
        /// The version is dropped, where BepInEx parses it into the attribute's Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            return (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // Reads and writes BepInEx's plain form: "[Section]" lines, then "Key = value" lines, with
    // "## description" comments above the bound keys.
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly List<(string Section, string Key, string Value, string Description)> entries =
            new List<(string, string, string, string)>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            var section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                var text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]"))
                    section = text.Substring(1, text.Length - 2);
                else if (!text.StartsWith("#") && text.Contains('='))
                    entries.Add((section, text.Split('=')[0].Trim(), text.Substring(text.IndexOf('=') + 1).Trim(), null));
            }
        }

        // A missing key is added with its default, and the file written.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var index = entries.FindIndex(entry => entry.Section == section && entry.Key == key);
            if (index < 0)
            {
                var text = defaultValue is bool on ? (on ? "true" : "false") : Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
                entries.Add((section, key, text, description));
                // Only the description is written above a key, where BepInEx also writes the
                // setting's type and default value as comments.
                Save();
                index = entries.Count - 1;
            }
            return new ConfigEntry<T>((T)Convert.ChangeType(entries[index].Value, typeof(T), CultureInfo.InvariantCulture));
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, entries.GroupBy(entry => entry.Section).SelectMany(group =>
                new[] { "[" + group.Key + "]", "" }.Concat(group.SelectMany(entry =>
                    (entry.Description == null ? new string[0] : new[] { "## " + entry.Description })
                        .Concat(new[] { entry.Key + " = " + entry.Value, "" })))));
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;

        /// <summary>
        /// Value can only be read here; in BepInEx it can also be set, which raises SettingChanged
        /// and saves the file.
        /// </summary>
        public T Value { get; }
    }
}
