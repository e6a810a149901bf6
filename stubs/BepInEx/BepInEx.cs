// Stand-in of the BepInEx mod loader: the plug-in base class and attribute, the folder the loader
// points plug-ins at (Paths), the config file with its bound entries, and the plug-in's log.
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
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    /// <summary>The loader's folders; the host sets ConfigPath before it loads a plug-in.</summary>
    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }

    /// <summary>A plug-in: the loader adds it to a GameObject, with its config file and log named after its attribute.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile file;
        T value;
        public T Value
        {
            get => value;
            set { this.value = value; file?.Save(); }
        }
        internal void Set(T v) => value = v;
        public override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>A config file of [Section] blocks with "Key = value" lines: read when made, written on every bind and change.</summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int i = line.IndexOf('=');
                    saved[section + "." + line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T> { Section = section, Key = key, Description = description };
            e.Set(defaultValue);
            if (saved.TryGetValue(section + "." + key, out var text))
            {
                try
                {
                    e.Set(typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (Exception) { }
            }
            entries.RemoveAll(x => x.Section == section && x.Key == key);
            entries.Add(e);
            e.file = this;
            Save();
            return e;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var g in entries.GroupBy(e => e.Section))
            {
                w.WriteLine("[" + g.Key + "]");
                foreach (var e in g) w.WriteLine($"# {e.Description}\n{e.Key} = {e.Text}\n");
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>A plug-in's log: each line goes to Lines, where the host reads it.</summary>
    public class ManualLogSource
    {
        public static readonly List<string> Lines = new List<string>();
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }

        void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Lines) Lines.Add(line);
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
    }
}
