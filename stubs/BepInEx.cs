// Stand-in for the game's mod loader, BepInEx (BepInEx, BepInEx.Logging, BepInEx.Configuration):
// plugin attributes, the plugin base class with its logger and settings file, and the settings
// themselves.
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
        /// <summary>
        /// The version argument is dropped in this stub; BepInEx keeps it as the plugin's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        /// <summary>
        /// Both arguments are ignored here; the BepInEx loader records them and loads the named
        /// plugin first.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// The logger and the settings file are ready before Awake: the loader's settings live in
        /// BepInEx/config/&lt;guid&gt;.cfg beside the running program.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description) : base(section, key, description)
        {
            Value = defaultValue;
        }

        /// <summary>
        /// A value outside the setting's range is clamped into it.
        /// </summary>
        public T Value
        {
            get => m_value;
            set => m_value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A settings file of "[section]" headers and "key = value" lines. What a user wrote there is
    /// read at Bind, and the file is written back with every bound setting and its description.
    /// </summary>
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_written = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    m_written[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each call makes a new entry, even for a section and key that are already bound;
            // BepInEx instead returns the entry already bound for them.
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (m_written.TryGetValue(section + "\n" + key, out string text))
            {
                try
                {
                    entry.BoxedValue = text;
                }
                catch (FormatException)
                {
                }
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{section.Key}]");
                lines.Add("");
                foreach (ConfigEntryBase entry in section)
                {
                    string value = entry.BoxedValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
                    lines.Add($"## {entry.Description.Description}");
                    lines.Add($"{entry.Key} = {value}");
                    lines.Add("");
                }
            }
            File.WriteAllLines(m_path, lines);
        }
    }
}
