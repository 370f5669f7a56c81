// A stand-in for the BepInEx loader, not BepInEx itself: a plugin's config file and log, and the loading of a plugin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        /// BepInEx/config under the working folder.
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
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
        /// Loads a plugin as BepInEx does: on a manager object kept across scenes.
        public static T Load<T>() where T : BaseUnityPlugin
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        /// <summary>
        /// This prints straight to the console. BepInEx's log source instead hands each message to
        /// its registered listeners, which write it to the console and the log file.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine($"[Info   :{source,6}] {data}"); }
        public void LogWarning(object data) { Console.WriteLine($"[Warning:{source,6}] {data}"); }
    }
}

namespace BepInEx.Configuration
{
    /// A plugin's settings: read from its file when there, and the file written anew with each setting's description.
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    read[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (read.TryGetValue((section, key), out var text))
            {
                try
                {
                    var value = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                    // A stored value outside the setting's list leaves the default in place here.
                    // BepInEx would clamp it to the list's first value.
                    if (configDescription.AcceptableValues == null || configDescription.AcceptableValues.IsValid(value)) entry.value = (T)value;
                }
                catch (Exception) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Changed(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        void Save()
        {
            var text = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                text.Add($"[{group.Key}]");
                foreach (var e in group)
                {
                    text.Add("");
                    text.Add("## " + e.Description.Description);
                    text.Add("# Setting type: " + e.SettingType.Name);
                    text.Add("# Default value: " + e.DefaultValue);
                    if (e.Description.AcceptableValues != null) text.Add("# Acceptable values: " + e.Description.AcceptableValues);
                    text.Add($"{e.Key} = {e.BoxedValue}");
                }
                text.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, text);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal T value;
        readonly T defaultValue;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            value = this.defaultValue = defaultValue;
        }

        /// A value the setting's list does not hold is not taken.
        public T Value
        {
            get => value;
            set
            {
                // A value outside the list is ignored here, so the old value stays. BepInEx clamps
                // such a value to the list's first entry and stores that.
                if (Equals(this.value, value) || Description.AcceptableValues != null && !Description.AcceptableValues.IsValid(value)) return;
                this.value = value;
                ConfigFile.Changed(this);
            }
        }

        public override Type SettingType => typeof(T);
        public override object DefaultValue => defaultValue;
        public override object BoxedValue => value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // The tags are dropped here. BepInEx keeps them on the description's Tags.
            Description = description; AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        readonly T[] values;
        public AcceptableValueList(params T[] acceptableValues) { values = acceptableValues; }
        public override bool IsValid(object value) { return value is T t && values.Contains(t); }
        public override string ToString() { return string.Join(", ", values); }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }
}
