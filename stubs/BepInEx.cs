// Stand-in for the mod loader (BepInEx, BepInEx.Bootstrap, BepInEx.Configuration, BepInEx.Logging):
// plug-ins with a logger that prints to the console and a config file of bound entries that saves
// to its .cfg file, and the chainloader that creates each [BepInPlugin] class of the assemblies it
// is handed on its manager GameObject (so Awake runs) and lists it under its GUID.
using System;
using System.Collections;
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
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { Console.WriteLine($"[Info   :{SourceName}] {data}"); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static GameObject ManagerObject;

        public static void LoadPlugins(params Assembly[] assemblies)
        {
            if (ManagerObject == null) { ManagerObject = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(ManagerObject); }
            // Plug-ins are created in the order GetTypes gives them. BepInEx instead sorts
            // plug-ins so that each one's BepInDependency targets load before it.
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || PluginInfos.ContainsKey(meta.GUID)) continue;
                var info = new PluginInfo();
                PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public string Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// This is a plain property. In BepInEx the setter also clamps the value to the entry's
        /// acceptable values, raises SettingChanged, and saves the file when SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; set; }
        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        public string ConfigFilePath { get; }
        /// <summary>
        /// This ConfigFile never reads the .cfg, so every entry starts at the default passed to
        /// Bind. BepInEx's ConfigFile reads an existing file when it is created, so values saved
        /// there override those defaults.
        /// </summary>
        public ConfigFile(string configPath) { ConfigFilePath = configPath; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var found)) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T> { Definition = definition, Description = description, Value = defaultValue };
            entries[definition] = entry;
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var w = new StreamWriter(ConfigFilePath))
                foreach (var section in entries.Values.GroupBy(e => e.Definition.Section))
                {
                    w.WriteLine($"[{section.Key}]");
                    foreach (var e in section)
                    {
                        if (e.Description != null) w.WriteLine("## " + e.Description);
                        w.WriteLine($"{e.Definition.Key} = {Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)}");
                    }
                    w.WriteLine();
                }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
