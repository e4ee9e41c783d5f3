// Plain stand-in of BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging), the plug-in loader:
// the plug-in attribute, the plug-in base class with its Config and Logger, a config file that
// reads BepInEx/config/<guid>.cfg under the working folder, and a log source that prints each
// line with its level.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            // This stub only reads the cfg file; the BepInEx ConfigFile also saves it, writing the
            // bound entries, while this stub never creates or changes the file.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// There is no check of the bounds here; the BepInEx class throws when minValue is not
        /// lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public class ConfigEntry<T>
    {
        T m_value;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public T DefaultValue { get; internal set; }
        public ConfigDescription Description { get; internal set; }

        // A value outside the acceptable range is kept inside it.
        public T Value
        {
            get { return m_value; }
            // Clamps as BepInEx does, but no SettingChanged event is raised when the value
            // changes.
            set { m_value = Description != null && Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value; }
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<string, string> m_file = new Dictionary<string, string>();
        readonly Dictionary<string, object> m_entries = new Dictionary<string, object>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) m_file[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = section + "\n" + key;
            object existing;
            if (m_entries.TryGetValue(id, out existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, DefaultValue = defaultValue, Description = configDescription };
            entry.Value = defaultValue;
            string text;
            if (m_file.TryGetValue(id, out text))
            {
                // A value that does not parse as the entry's type keeps the default.
                try { entry.Value = (T)Parse(typeof(T), text); }
                catch (Exception) { }
            }
            m_entries[id] = entry;
            return entry;
        }

        static object Parse(Type type, string text)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(string)) return text;
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Write("Info   ", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error  ", data); }

        /// <summary>
        /// Prints straight to standard output; a BepInEx log source passes each line to its
        /// listeners instead.
        /// </summary>
        void Write(string level, object data) { System.Console.WriteLine("[" + level + ":" + SourceName + "] " + data); }
    }
}
