// Stand-in for ServerSync: keeps the settings it is given, the locking entry and whether each entry
// is synchronized. Sending them to clients belongs to the game's server and is not rebuilt.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public ConfigEntryBase LockingConfigEntry;
        public readonly List<object> SyncedEntries = new List<object>();

        public ConfigSync(string name) => Name = name;

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) => LockingConfigEntry = lockingConfig;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            SyncedEntries.Add(synced);
            return synced;
        }
    }

    public class SyncedConfigEntry<T>
    {
        public readonly ConfigEntry<T> SourceConfig;
        public bool SynchronizedConfig = true;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;
    }
}
