/*
 * Stand-in for the BepInEx mod loader's plug-in surface, written from this project's calls: the
 * plug-in attribute, the base class that gives a plug-in its settings and its log, settings bound
 * in memory that tell when their value changes, and a log source that writes to the console.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    /// <summary>
    /// The loader adds the plug-in as a component; its attribute names the log source.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);

        public ConfigFile Config { get; } = new();
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(defaultValue);
            _entries[(section, key)] = entry;
            return entry;
        }

        public ConfigEntryBase this[string section, string key] => _entries[(section, key)];
    }

    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// Sets the value from its text, read with the invariant culture.
        /// </summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T>(T defaultValue) : ConfigEntryBase
    {
        private T _value = defaultValue;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override void SetSerializedValue(string value) => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName,10}] {data}");
    }
}
