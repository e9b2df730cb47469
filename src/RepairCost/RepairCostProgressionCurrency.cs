/*
 * Chooses the repair currency prefab name from boss progression. When the plugin and progression
 * are both enabled, the last key in OrderedKeys that BiomeLockAPI reports as held selects its
 * configured prefab; otherwise the T0 prefab is used. Every config value is trimmed, and blank
 * values become empty, which the repair logic treats as having no valid currency.
 */
using BepInEx.Configuration;

#nullable enable
namespace RepairCost;

internal static class RepairCostProgressionCurrency
{
    /// <summary>
    /// Later entries outrank earlier ones, whatever order the keys were actually obtained in.
    /// </summary>
    private static readonly string[] OrderedKeys = new[]
    {
        "defeated_eikthyr",
        "defeated_gdking",
        "defeated_bonemass",
        "defeated_moder",
        "defeated_goblinking",
        "defeated_queen",
        "defeated_fader"
    };

    internal static string GetEffectiveCurrencyPrefabName()
    {
        if (!RepairCostPlugin.CE_Enabled.Value)
        {
            return GetT0CurrencyPrefabName();
        }

        if (!RepairCostPlugin.CE_EnableCurrencyProgression.Value)
        {
            return GetT0CurrencyPrefabName();
        }

        // Highest unlocked in progression order.
        var highestUnlocked = GetHighestUnlockedKey();
        // With no key held, T0 is used; a held key whose mapped config is blank gives empty rather
        // than falling back to T0.
        var currencyPrefab = highestUnlocked.Length == 0
            ? GetT0CurrencyPrefabName()
            : GetMappedPrefabName(highestUnlocked);

        if (string.IsNullOrWhiteSpace(currencyPrefab))
        {
            return string.Empty;
        }

        currencyPrefab = currencyPrefab.Trim();
        return currencyPrefab.Length == 0 ? string.Empty : currencyPrefab;
    }

    /// <summary>
    /// Scans every key without stopping early, so holding only defeated_gdking and defeated_moder
    /// gives defeated_moder. Returns empty when no key is held.
    /// </summary>
    private static string GetHighestUnlockedKey()
    {
        var highest = string.Empty;
        for (var i = 0; i < OrderedKeys.Length; i++)
        {
            var key = OrderedKeys[i];
            if (!BiomeLockAPI.API.HasProgressionKey(key))
            {
                continue;
            }

            highest = key;
        }

        return highest;
    }

    /// <summary>
    /// Any key not listed maps to empty.
    /// </summary>
    private static string GetMappedPrefabName(string key)
    {
        return key switch
        {
            "defeated_eikthyr" => GetCfgValue(RepairCostPlugin.CE_CurrencyPrefab_Eikthyr),
            "defeated_gdking" => GetCfgValue(RepairCostPlugin.CE_CurrencyPrefab_GdKing),
            "defeated_bonemass" => GetCfgValue(RepairCostPlugin.CE_CurrencyPrefab_Bonemass),
            "defeated_moder" => GetCfgValue(RepairCostPlugin.CE_CurrencyPrefab_Moder),
            "defeated_goblinking" => GetCfgValue(RepairCostPlugin.CE_CurrencyPrefab_GoblinKing),
            "defeated_queen" => GetCfgValue(RepairCostPlugin.CE_CurrencyPrefab_Queen),
            "defeated_fader" => GetCfgValue(RepairCostPlugin.CE_CurrencyPrefab_Fader),
            _ => string.Empty
        };
    }

    private static string GetT0CurrencyPrefabName()
    {
        return GetCfgValue(RepairCostPlugin.CE_CurrencyPrefab_T0);
    }

    /// <summary>
    /// Trims the value and turns null or whitespace into empty.
    /// </summary>
    private static string GetCfgValue(ConfigEntry<string> entry)
    {
        var value = entry.Value;
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }
}
