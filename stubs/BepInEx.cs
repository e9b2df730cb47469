// Stand-in for BepInEx, the plug-in loader: plug-in attributes and base class, a settings file of plain
// "[section]", "## description" and "key = value" lines, a console logger, and the main-thread
// synchronizing object.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class ThreadingHelper
    {
        /// <summary>Calls handed to it from other threads run on the main thread in the next Frame.Run().</summary>
        public static ISynchronizeInvoke SynchronizingObject { get; } = new MainThread();

        class MainThread : ISynchronizeInvoke
        {
            /// <summary>
            /// InvokeRequired is always true in this stub; the BepInEx object reports false on the
            /// main thread, where its Invoke runs the call at once instead of queuing it.
            /// </summary>
            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                var call = new Task<object>(() => method.DynamicInvoke(args));
                Frame.Post(call.RunSynchronously);
                return call;
            }

            public object EndInvoke(IAsyncResult result) => ((Task<object>)result).Result;

            public object Invoke(Delegate method, object[] args) => EndInvoke(BeginInvoke(method, args));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Empty in this stub, so no value is ever checked or clamped; in BepInEx an entry's setter
    /// clamps each new value through its acceptable values.
    /// </summary>
    public abstract class AcceptableValueBase
    {
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        object _value;

        protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            SettingType = settingType;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public ConfigDescription Description { get; }

        public object BoxedValue
        {
            get => _value;
            set
            {
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        internal string GetSerializedValue() => Convert.ToString(_value, CultureInfo.InvariantCulture);

        internal void SetSerializedValue(string value) =>
            BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile configFile, string section, string key, ConfigDescription description)
            : base(configFile, section, key, typeof(T), description)
        {
        }

        public T Value
        {
            get => (T)BoxedValue;
            set => BoxedValue = value;
        }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        Dictionary<(string, string), string> _fileValues;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            _fileValues = ReadFile();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>The value in the file wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding the same section and key again adds a second entry here, while BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, configDescription);
            _entries.Add(entry);
            if (_fileValues.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            else entry.Value = defaultValue;
            return entry;
        }

        /// <summary>Reads the file again and sets every bound entry that it holds.</summary>
        public void Reload()
        {
            // This stub has no SettingChanged or ConfigReloaded events, which BepInEx raises when
            // values change or the file is reloaded.
            _fileValues = ReadFile();
            foreach (var entry in _entries)
            {
                if (_fileValues.TryGetValue((entry.Section, entry.Key), out var text)) entry.SetSerializedValue(text);
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var writer = new StreamWriter(ConfigFilePath);
            foreach (var section in _entries.GroupBy(entry => entry.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (var entry in section)
                {
                    writer.WriteLine();
                    writer.WriteLine($"## {entry.Description?.Description}");
                    writer.WriteLine($"{entry.Key} = {entry.GetSerializedValue()}");
                }

                writer.WriteLine();
            }
        }

        Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;

            var section = string.Empty;
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var split = line.IndexOf('=');
                    values[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }

            return values;
        }
    }
}
