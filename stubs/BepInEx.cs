/*
 * Stand-in of the BepInEx plugin loader (a small working replacement, not the loader itself): the
 * plugin attribute, the plugin base that gives a plugin its Logger and its Config file, the folder
 * the config files live in, a log source that prints to standard output, and a config file that
 * reads, binds and writes "Key = value" entries under [Section] headers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The folder of the plugins' config files; the loader sets it before any plugin loads.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    /// <summary>
    /// The base of every plugin. The loader adds the plugin as a component, so this constructor
    /// runs before the plugin's Awake.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    internal sealed record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigDefinition Definition;
        internal string Description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }

        /// <summary>An unreadable value keeps the one the entry holds.</summary>
        internal override string Text
        {
            get => Value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Value?.ToString() ?? "";
            set
            {
                try { Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { }
            }
        }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>Keys read from the file that no Bind has claimed, with their text.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>
            {
                Definition = new ConfigDefinition(section, key),
                Description = description,
                Value = defaultValue
            };
            _entries.Add(entry);
            if (OrphanedEntries.Remove(entry.Definition, out string text)) entry.Text = text;
            else Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = _entries.Select(e => e.Definition.Section)
                .Concat(OrphanedEntries.Keys.Select(k => k.Section)).Distinct();
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var e in _entries.Where(e => e.Definition.Section == section))
                {
                    foreach (string line in (e.Description ?? "").Split('\n')) sb.Append("## ").AppendLine(line);
                    sb.Append(e.Definition.Key).Append(" = ").AppendLine(e.Text).AppendLine();
                }
                foreach (var o in OrphanedEntries.Where(o => o.Key.Section == section))
                    sb.Append(o.Key.Key).Append(" = ").AppendLine(o.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, sb.ToString());
        }
    }
}
