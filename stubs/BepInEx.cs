/*
 * Stand-in for BepInEx, the loader that starts the plug-ins inside the game: the plug-in base class
 * with its log and settings, the plug-in attributes, settings bound in memory, and a log that
 * writes its lines to the console.
 */
using System;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess(string ProcessName) : Attribute
    {
        public string ProcessName { get; } = ProcessName;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            string name = GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name;
            Logger = new ManualLogSource(name);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public event EventHandler SettingChanged;

        /// <summary>
        /// Section, key and description are ignored in this stub, and every call returns a fresh
        /// entry holding the default. BepInEx instead reads and saves the value in the config file
        /// and returns the same entry for the same key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => new(this, defaultValue);

        internal void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class ConfigEntry<T>(ConfigFile file, T defaultValue)
    {
        T value = defaultValue;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                file.OnSettingChanged();
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
