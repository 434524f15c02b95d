/*
 * Stand-in for BepInEx and its IL2CPP loader: the plugin attributes, the folders under a root that
 * the host sets, a config file of [Section] and Key = Value lines, and a log to the console.
 */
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
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version is dropped in this stub; BepInEx parses it into the attribute's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name) = (GUID, Name);

        public string GUID { get; }
        public string Name { get; }
    }

    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        /// <summary>
        /// Both arguments are dropped here, so nothing requires the named plugin to load first;
        /// BepInEx's chainloader orders and requires plugins by them.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) {}
    }

    public static class Paths
    {
        // The host sets the BepInEx folder before any plugin loads.
        public static string BepInExRootPath { get; set; } = "BepInEx";
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, Dictionary<string, string>> _sections = [];

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var equals)
                    Section(section)[line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // The file's value wins over the default; either is clamped and saved.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, configDescription.AcceptableValues);
            entry.Value = Section(section).TryGetValue(key, out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            return entry;
        }

        private Dictionary<string, string> Section(string name) =>
            _sections.TryGetValue(name, out var entries) ? entries : _sections[name] = [];

        internal void Save(string section, string key, object value)
        {
            Section(section)[key] = Convert.ToString(value, CultureInfo.InvariantCulture)!.ToLowerInvariant();
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The stub writes bare key lines; BepInEx also writes each setting's description, type
            // and default value as comment lines.
            File.WriteAllLines(_path, _sections.SelectMany(s => s.Value.Select(e => $"{e.Key} = {e.Value}").Prepend($"[{s.Key}]")));
        }
    }

    public sealed class ConfigEntry<T>(ConfigFile file, string section, string key, AcceptableValueBase? acceptableValues)
    {
        private T _value = default!;

        public T Value
        {
            get => _value;
            set
            {
                _value = acceptableValues == null ? value : (T)acceptableValues.Clamp(value!);
                file.Save(section, key, _value!);
            }
        }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The description text is dropped here; BepInEx keeps it and writes it to the file.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null) =>
            AcceptableValues = acceptableValues;

        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        // As the chainloader does: the log takes the plugin's name, the config file its GUID.
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>
        /// Each call makes a new GameObject in this stub; BepInEx adds the component to its single
        /// manager GameObject instead.
        /// </summary>
        public T AddComponent<T>() where T : Component => new GameObject().AddComponent<T>();
    }
}
