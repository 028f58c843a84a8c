// Stand-in for BepInEx (BepInEx, .Configuration, .Logging, .Bootstrap): the plug-in base class,
// settings bound from BepInEx/config/<GUID>.cfg, a console logger, and the loader that the host
// calls to start a plug-in.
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
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is ignored in this stub, unlike BepInEx, whose attribute keeps it as a Version
        /// property.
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
        public static string ConfigPath { get; internal set; } = "BepInEx/config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Host part: starts the assembly's [BepInPlugin] class on a new GameObject, with its
        /// settings read from gameRoot/BepInEx/config/&lt;GUID&gt;.cfg.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Assembly assembly, string gameRoot)
        {
            Paths.ConfigPath = Path.Combine(gameRoot, "BepInEx", "config");
            Type type = assembly.GetTypes().First(t => t.IsDefined(typeof(BepInPlugin)));
            GameObject host = new GameObject("BepInEx_Manager");
            return (BaseUnityPlugin)host.AddComponent(type);
        }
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

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName,10}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// The settings file: "[Section]" headers, then "Key = value" lines; '#' starts a comment.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        /// <summary>
        /// Here a missing file stays missing and nothing is ever written, unlike BepInEx, which
        /// saves the file with each bound setting's default.
        /// </summary>
        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Binding a setting again returns the entry already bound under its section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue);
            if (fileValues.TryGetValue((section, key), out string text))
            {
                entry.Value = (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
            }
            entries[(section, key)] = entry;
            return entry;
        }
    }

    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition)
        {
            Definition = definition;
        }

        public ConfigDefinition Definition { get; }
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigDefinition definition, T value) : base(definition)
        {
            Value = value;
        }

        /// <summary>
        /// Setting Value raises no SettingChanged event in this stub, unlike BepInEx.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }

    public static class TomlTypeConverter
    {
        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(KeyboardShortcut))
            {
                return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), value, true));
            }
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            return value is KeyboardShortcut shortcut ? shortcut.MainKey.ToString() : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Holds one main key with no modifiers, unlike BepInEx, whose shortcut also keeps modifier
    /// keys and checks them in IsDown and IsPressed.
    /// </summary>
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey)
        {
            MainKey = mainKey;
        }

        public KeyCode MainKey { get; }

        public bool IsDown() => Input.GetKeyDown(MainKey);
        public bool IsPressed() => Input.GetKey(MainKey);
    }
}
