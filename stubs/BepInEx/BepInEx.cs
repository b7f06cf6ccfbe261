// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in base class with its
// config file, logger and location. The config file is BepInEx/config/<GUID>.cfg under the program's folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).First();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_source;
        public ManualLogSource(string sourceName) { m_source = sourceName; }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + m_source + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + m_source + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + m_source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only stores it, whereas BepInEx's ConfigEntry also checks the value
        /// against its acceptable values, raises SettingChanged and, with SaveOnConfigSet on by
        /// default, writes the config file.
        /// </summary>
        public T Value { get; set; }
        internal override string Serialized => Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<(string, string), string> m_saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    m_saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>The entry's value is the one saved in the file, if it holds one that reads as a T.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call makes a new entry, so binding the same section and key twice gives two
            // entries and Save writes the key twice; BepInEx instead returns the entry already
            // bound, and writes the file after binding.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (m_saved.TryGetValue((section, key), out string saved))
            {
                try { entry.Value = (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            m_entries.Add(entry);
            return entry;
        }

        /// <summary>Writes every entry to the file.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in m_entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase e in group)
                    text.Append("## ").AppendLine(e.Description).Append(e.Key).Append(" = ").AppendLine(e.Serialized).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, text.ToString());
        }
    }
}
