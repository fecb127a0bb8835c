// Stand-in for BepInEx (the plug-in loader): the plug-in attributes, BaseUnityPlugin with its log source
// and its ConfigFile at BepInEx/config/<GUID>.cfg, where Bind writes a missing key with its default and
// description and reads the value that stands there. Written from the plug-in's calls.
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
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are dropped here; BepInEx keeps them, and its loader uses them to order
        /// and check plug-ins.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName)
        {
            m_sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{m_sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{m_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Read-only here; in BepInEx code can set Value, which raises SettingChanged and can save
        /// the file.
        /// </summary>
        public T Value { get; }
    }

    public class ConfigFile
    {
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            List<string> lines = File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath).ToList() : new List<string>();
            int header = lines.IndexOf($"[{section}]");
            for (int i = header + 1; header >= 0 && i < lines.Count && !lines[i].StartsWith("["); i++)
            {
                string[] pair = lines[i].Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim() == key)
                {
                    return new ConfigEntry<T>((T)Convert.ChangeType(pair[1].Trim(), typeof(T), CultureInfo.InvariantCulture));
                }
            }

            if (header < 0)
            {
                lines.Add($"[{section}]");
                header = lines.Count - 1;
            }
            string text = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            if (defaultValue is bool) text = text.ToLowerInvariant();
            lines.InsertRange(header + 1, new[] { "", "## " + description, "# Default value: " + text, $"{key} = {text}" });
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }
}
