/*
 * Sets up the RepairCost plugin: binds its settings through ServerSync, registers the repair kit,
 * applies Harmony patches and watches its config file. Awake turns off save-on-set, creates
 * ConfigSync before any BindConfig call (which throws otherwise), binds settings, then saves once
 * and starts the watcher. File events only record a timestamp; one coroutine waits until 0.75 s
 * pass with no further events, then reloads, retrying up to three times on IO errors. When a ZNet
 * instance exists and is not the server, the reload is skipped. _watcherReady gates both the event
 * handler and the coroutine, and OnDestroy clears it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using Localizer = LocalizationManager.Localizer;

namespace RepairCost
{
    /// <summary>
    /// Soft dependency: the plugin still loads without BiomeLock, and loads after it when it is
    /// present.
    /// </summary>
    [BepInDependency("caldebex.BiomeLock", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class RepairCostPlugin : BaseUnityPlugin
    {
        internal const string ModGuid = "caldebex.RepairCost";
        internal const string ModName = "RepairCost";
        internal const string ModVersion = "1.0.5";
        /// <summary>
        /// Created in Awake and used for PatchAll there.
        /// </summary>
        private Harmony _harmony = null;
        /// <summary>
        /// Static so other classes can log through the plugin's logger; it is set at the start of
        /// Awake.
        /// </summary>
        internal static ManualLogSource Log;

        // Client Sync'ed
        internal static ConfigEntry<bool> CE_Enabled;
        /// <summary>
        /// Every setting below is bound through Cfg, so each is registered with ConfigSync and
        /// synced by default.
        /// </summary>
        internal static ConfigEntry<int> CE_MaxRepairCost;
        internal static ConfigEntry<float> CE_QualityCostFactor;
        internal static ConfigEntry<string> CE_TextColorCanAfford;
        internal static ConfigEntry<string> CE_TextColorCannotAfford;
        internal static ConfigEntry<string> CE_BypassPrefabNames;
        internal static ConfigEntry<bool> CE_EnableCurrencyProgression;
        /// <summary>
        /// Eight currency tiers: T0 plus one per boss key, each naming a prefab.
        /// </summary>
        internal static ConfigEntry<string> CE_CurrencyPrefab_T0;
        internal static ConfigEntry<string> CE_CurrencyPrefab_Eikthyr;
        internal static ConfigEntry<string> CE_CurrencyPrefab_GdKing;
        internal static ConfigEntry<string> CE_CurrencyPrefab_Bonemass;
        internal static ConfigEntry<string> CE_CurrencyPrefab_Moder;
        internal static ConfigEntry<string> CE_CurrencyPrefab_GoblinKing;
        internal static ConfigEntry<string> CE_CurrencyPrefab_Queen;
        internal static ConfigEntry<string> CE_CurrencyPrefab_Fader;

        // ServerSync
        static ConfigSync ConfigSync;
        /// <summary>
        /// Bound directly through Config.Bind, so it gets no sync suffix in its description;
        /// ConfigSync uses it as the lock switch.
        /// </summary>
        static ConfigEntry<bool> _serverConfigLocked;

        // Watcher fields
        FileSystemWatcher _configWatcher;
        /// <summary>
        /// Stopwatch timestamp of the latest file event; the coroutine measures its quiet period
        /// from here.
        /// </summary>
        long _lastCfgWrite;
        /// <summary>
        /// True while a reload coroutine is pending, so a burst of events starts only one.
        /// </summary>
        bool _reloadScheduled;
        /// <summary>
        /// Cleared on setup failure and in OnDestroy; both the handler and the coroutine stop once
        /// it is false.
        /// </summary>
        bool _watcherReady;

        /// <summary>
        /// Order of the Cfg calls sets the order in which entries are bound; the numbered section
        /// and key prefixes keep the file's sections and keys sorted.
        /// </summary>
        private void Configure()
        {
            // 01 - General
            CE_Enabled = Cfg("01 - General", "Enabled", true, "If true, enables repair costs.");

            // 02 - Repair Cost
            CE_MaxRepairCost = Cfg("02 - Repair Cost", "02.01 - MaxRepairCost", 10, "Maximum base repair cost at 0% durability for quality 1. Final cost scales with durability loss and item quality, and can exceed this base value.");
            CE_QualityCostFactor = Cfg("02 - Repair Cost", "02.02 - QualityFactor", 0.1f, "Extra repair cost multiplier added per quality level above 1. Example: 0.10 = q2 1.10x, q3 1.20x, q4 1.30x.");
            CE_BypassPrefabNames = Cfg("02 - Repair Cost", "02.03 - BypassPrefabNames", "Hammer,Hoe,Cultivator",
                "Comma-separated prefab names that bypass repair cost entirely.");

            // 03 - Currency Progression
            CE_EnableCurrencyProgression = Cfg("03 - Currency Progression", "03.01 - EnableProgression", true,
                "If true, the repair currency progresses by unlocked boss keys. If false, the system always uses CurrencyPrefab_T0.");
            CE_CurrencyPrefab_T0 = Cfg("03 - Currency Progression", "03.02 - CurrencyPrefab_T0", "RD_repair_kit_t0",
                "Repair currency prefab used when the player has no progression key unlocked yet.");
            CE_CurrencyPrefab_Eikthyr = Cfg("03 - Currency Progression", "03.03 - CurrencyPrefab_Eikthyr", "RD_repair_kit_t1",
                "Repair currency prefab used when the highest unlocked progression key is defeated_eikthyr.");
            CE_CurrencyPrefab_GdKing = Cfg("03 - Currency Progression", "03.04 - CurrencyPrefab_GdKing", "RD_repair_kit_t2",
                "Repair currency prefab used when the highest unlocked progression key is defeated_gdking.");
            CE_CurrencyPrefab_Bonemass = Cfg("03 - Currency Progression", "03.05 - CurrencyPrefab_Bonemass", "RD_repair_kit_t3",
                "Repair currency prefab used when the highest unlocked progression key is defeated_bonemass.");
            CE_CurrencyPrefab_Moder = Cfg("03 - Currency Progression", "03.06 - CurrencyPrefab_Moder", "RD_repair_kit_t4",
                "Repair currency prefab used when the highest unlocked progression key is defeated_moder.");
            CE_CurrencyPrefab_GoblinKing = Cfg("03 - Currency Progression", "03.07 - CurrencyPrefab_GoblinKing", "RD_repair_kit_t5",
                "Repair currency prefab used when the highest unlocked progression key is defeated_goblinking.");
            CE_CurrencyPrefab_Queen = Cfg("03 - Currency Progression", "03.08 - CurrencyPrefab_Queen", "RD_repair_kit_t6",
                "Repair currency prefab used when the highest unlocked progression key is defeated_queen.");
            CE_CurrencyPrefab_Fader = Cfg("03 - Currency Progression", "03.09 - CurrencyPrefab_Fader", "RD_repair_kit_t7",
                "Repair currency prefab used when the highest unlocked progression key is defeated_fader.");

            // 04 - Tooltip

            CE_TextColorCanAfford = Cfg("04 - Tooltip", "04.01 - CanAffordColor", "#32CD32", "Text color used when the player has enough currency.");
            CE_TextColorCannotAfford = Cfg("04 - Tooltip", "04.02 - CannotAffordColor", "#FF3B3B", "Text color used when the player does not have enough currency.");
        }

        /// <summary>
        /// SaveOnConfigSet is off while settings are bound, so binding does not write the file once
        /// per entry; Config.Save then writes it once.
        /// </summary>
        private void Awake()
        {
            Localizer.Load();
            Log = Logger;
            _harmony = new Harmony(ModGuid);

            bool saveOnSetBackup = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                // Must come before Configure, because BindConfig throws while ConfigSync is null.
                SetupServerSync();
                Configure();

                // Registration and patching sit inside the try, so the save flag is restored even
                // if they throw.
                Registry_Repairkit.RegistryRepairkit();


                _harmony.PatchAll();
            }
            finally
            {
                Config.SaveOnConfigSet = saveOnSetBackup;
            }

            // Runs before the watcher exists, so this write cannot trigger a reload of the
            // plugin's own output.
            Config.Save();
            SetupConfigWatcher();
        }

        /// <summary>
        /// Clearing _watcherReady first makes a running reload coroutine exit at its next check.
        /// </summary>
        private void OnDestroy()
        {
            _watcherReady = false;
            if (_configWatcher != null)
            {
                // Errors while disposing the watcher are swallowed so teardown carries on.
                try
                {
                    _configWatcher.EnableRaisingEvents = false;
                    _configWatcher.Dispose();
                }
                catch
                {
                }

                _configWatcher = null;
            }

            _reloadScheduled = false;
        }

        void SetupServerSync()
        {
            // Current and minimum required version are both set to this plugin's version string.
            ConfigSync = new ConfigSync(Info.Metadata.GUID)
            {
                DisplayName = Info.Metadata.Name,
                CurrentVersion = Info.Metadata.Version.ToString(),
                MinimumRequiredVersion = Info.Metadata.Version.ToString()
            };
            // Browsable false hides this entry from configuration manager UIs that read the tag.
            _serverConfigLocked = Config.Bind("01 - General", "LockConfiguration", true, new ConfigDescription("If true, the server locks synchronized configs.", null, new ConfigurationManagerAttributes { Browsable = false }));
            ConfigSync.AddLockingConfigEntry(_serverConfigLocked);
        }

        /// <summary>
        /// Appends the sync state to the description, e.g. "If true, enables repair costs. [Synced
        /// with Server]", keeping acceptable values and tags. The entry is bound first and then
        /// registered with ConfigSync, whose SynchronizedConfig flag follows synchronizedSetting.
        /// </summary>
        ConfigEntry<T> BindConfig<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            var syncText = synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]";
            var extendedDescription = new ConfigDescription(description.Description + syncText, description.AcceptableValues, description.Tags);
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);
            if (ConfigSync == null) throw new InvalidOperationException("ServerSync has not been initialized.");
            var syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;
            return configEntry;
        }

        /// <summary>
        /// String overload that wraps the text in a ConfigDescription with no acceptable values or
        /// tags.
        /// </summary>
        ConfigEntry<T> BindConfig<T>(string group, string name, T value, string description, bool synchronizedSetting = true) =>
            BindConfig(group, name, value, new ConfigDescription(description), synchronizedSetting);

        /// <summary>
        /// Short alias used by Configure; settings are synced unless synced is false.
        /// </summary>
        ConfigEntry<T> Cfg<T>(string section, string key, T defaultValue, string description, bool synced = true)
            => BindConfig(section, key, defaultValue, description, synced);

        /// <summary>
        /// Replaces any existing watcher. On any setup failure the watcher is disposed and nulled,
        /// so automatic reload stays off and only a warning is logged.
        /// </summary>
        void SetupConfigWatcher()
        {
            try
            {
                _watcherReady = false;
                _configWatcher?.Dispose();
                // Watches only the plugin's own config file by name, in its directory.
                _configWatcher = new FileSystemWatcher(
                    Path.GetDirectoryName(Config.ConfigFilePath),
                    Path.GetFileName(Config.ConfigFilePath))
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    SynchronizingObject = ThreadingHelper.SynchronizingObject
                };

                _configWatcher.Changed += OnConfigFileChanged;
                _configWatcher.Created += OnConfigFileChanged;
                _configWatcher.Renamed += OnConfigFileChanged;
                _configWatcher.Error += (_, args) => Logger.LogWarning($"Configuration watcher failed: {args.GetException()}");

                // Set before events are enabled, so no event arrives while the gate is still
                // closed.
                _watcherReady = true;
                _configWatcher.EnableRaisingEvents = true;
            }
            catch (Exception exception)
            {
                _watcherReady = false;
                _configWatcher?.Dispose();
                _configWatcher = null;
                Logger.LogWarning($"Automatic configuration reload is unavailable: {exception}");
            }
        }

        /// <summary>
        /// Each event pushes the quiet-period start forward; only the first event of a burst starts
        /// the coroutine.
        /// </summary>
        void OnConfigFileChanged(object sender, FileSystemEventArgs args)
        {
            if (!_watcherReady) return;

            _lastCfgWrite = Stopwatch.GetTimestamp();
            if (_reloadScheduled) return;

            _reloadScheduled = true;
            StartCoroutine(ReloadConfigAfterQuietPeriod());
        }

        /// <summary>
        /// Waits for 0.75 s of quiet measured from _lastCfgWrite. Example: events at 0.0 s and 0.5
        /// s push the reload to about 1.25 s. An IOException resets the timestamp and tries again,
        /// up to 3 attempts in all; any other error is logged once and ends the coroutine.
        /// </summary>
        IEnumerator ReloadConfigAfterQuietPeriod()
        {
            try
            {
                for (int attempt = 0; attempt < 3 && _watcherReady; attempt++)
                {
                    // Timestamp difference divided by Frequency gives seconds; the loop yields one
                    // frame at a time until that reaches 0.75.
                    while (_watcherReady &&
                        (Stopwatch.GetTimestamp() - _lastCfgWrite) / (double)Stopwatch.Frequency < 0.75)
                    {
                        yield return null;
                    }

                    if (!_watcherReady) yield break;
                    // With a ZNet instance that is not the server, the reload is skipped; with no
                    // ZNet instance it goes ahead.
                    if (ZNet.instance && !ZNet.instance.IsServer()) yield break;

                    bool saveOnSetBackup = Config.SaveOnConfigSet;
                    bool retry = false;

                    try
                    {
                        // Off during Reload so reloading does not write the file back and fire the
                        // watcher again.
                        Config.SaveOnConfigSet = false;
                        Config.Reload();
                        Logger.LogInfo("Configuration reloaded.");
                    }
                    catch (IOException error)
                    {
                        retry = true;
                        // Warns only on the third failed read; earlier IO failures retry silently.
                        if (attempt == 2) Logger.LogWarning($"Configuration could not be read after 3 attempts: {error}");
                    }
                    catch (Exception error)
                    {
                        Logger.LogError($"Configuration reload failed: {error}");
                    }
                    finally
                    {
                        Config.SaveOnConfigSet = saveOnSetBackup;
                    }

                    // Success or a non-IO error ends the coroutine here; only an IO error
                    // continues the loop.
                    if (!retry) yield break;
                    // Restarts the quiet period, so the next attempt waits another 0.75 s.
                    _lastCfgWrite = Stopwatch.GetTimestamp();
                }
            }
            finally
            {
                // Runs on every exit, including yield break and the coroutine being stopped, so a
                // later event can schedule a new reload.
                _reloadScheduled = false;
            }
        }

        /// <summary>
        /// Tag object read by configuration manager UIs by field name; only Browsable is set here.
        /// </summary>
        private class ConfigurationManagerAttributes
        {
            public bool? Browsable = false;
        }
    }
}
