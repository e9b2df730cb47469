/*
 * Charges a configurable currency item for repairs and shows the price in item tooltips through
 * Harmony patches. Before InventoryGui.RepairOneItem runs, the prefix takes the first worn item
 * the GUI can repair and prices it from missing durability, quality and the configured maximum. It
 * then removes that many currency items, or cancels the repair and shows a centre message. Tooltip
 * postfixes append a coloured cost line built from the same pricing. The currency prefab name
 * comes from RepairCostProgressionCurrency and is resolved to the item's shared name, cached
 * against the current ObjectDB, ZNetScene and item count; the bypass list is likewise cached
 * against its raw config string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RepairCost;

internal static class RepairCostLogic
{
    /// <summary>
    /// Prefab names from CE_BypassPrefabNames, compared case-sensitively and rebuilt only when the
    /// raw string stored in _bypassRaw changes.
    /// </summary>
    private static readonly HashSet<string> _bypassPrefabs = new(StringComparer.Ordinal);
    private static string _bypassRaw = string.Empty;

    /// <summary>
    /// Snapshot of the ObjectDB, ZNetScene, item count and prefab name the currency was last
    /// resolved against; a change in any of them makes EnsureCurrencyCache resolve again.
    /// </summary>
    private static ObjectDB? _currencyDb;
    private static ZNetScene? _currencyScene;
    private static int _currencyItemCount;
    /// <summary>
    /// The m_name token passed to CountItems and RemoveItem; empty means no usable currency.
    /// </summary>
    private static string? _currencySharedName;
    private static string? _currencyDisplayName;
    private static string? _currencyPrefabName;
    /// <summary>
    /// Both flags are reset on every re-resolve, so each warning is logged at most once per cache
    /// state.
    /// </summary>
    private static bool _warnedCurrencyPrefabMissing;
    private static bool _warnedCurrencyItemDropMissing;

    /// <summary>
    /// Returns the localized name, the trimmed raw m_name token when localization yields nothing,
    /// or empty for a null item or an empty token.
    /// </summary>
    internal static string GetItemDisplayName(ItemDrop.ItemData? item)
    {
        if (item == null)
        {
            return string.Empty;
        }

        var token = item.m_shared.m_name ?? string.Empty;
        if (token.Length == 0)
        {
            return string.Empty;
        }

        var localized = Localize(token);
        return localized.Length > 0 ? localized : token.Trim();
    }

    /// <summary>
    /// Returns empty rather than the token when localization is unavailable, blank, or hands back
    /// the token unchanged after trimming. This lets callers tell an unresolved token from a real
    /// translation and choose their own fallback.
    /// </summary>
    private static string Localize(string token)
    {
        if (Localization.instance == null)
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            return string.Empty;
        }

        var localized = Localization.instance.Localize(token);
        if (string.IsNullOrWhiteSpace(localized))
        {
            return string.Empty;
        }

        localized = localized.Trim();
        return string.Equals(localized, token, StringComparison.Ordinal) ? string.Empty : localized;
    }

    /// <summary>
    /// Looks up a format string and fills its placeholders from args with invariant culture; a
    /// missing translation or a string.Format failure gives empty instead of raw text.
    /// </summary>
    private static string FormatLocalized(string token, params string[] args)
    {
        if (Localization.instance == null)
        {
            return string.Empty;
        }

        var localized = Localization.instance.Localize(token);
        if (string.IsNullOrWhiteSpace(localized) || string.Equals(localized, token, StringComparison.Ordinal))
        {
            return string.Empty;
        }

        try
        {
            return string.Format(CultureInfo.InvariantCulture, localized, args);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// True once the configured prefab has resolved to a non-blank shared name.
    /// </summary>
    internal static bool HasValidCurrency()
    {
        EnsureCurrencyCache();
        return !string.IsNullOrWhiteSpace(_currencySharedName);
    }

    /// <summary>
    /// A cost of zero or less counts as affordable even with no valid currency; otherwise an
    /// unresolved currency means nothing is affordable.
    /// </summary>
    internal static bool HasEnoughCurrency(Inventory inventory, int amount)
    {
        if (amount <= 0)
        {
            return true;
        }

        var currencySharedName = GetCurrencySharedName();
        if (currencySharedName.Length == 0)
        {
            return false;
        }

        return inventory.CountItems(currencySharedName) >= amount;
    }

    /// <summary>
    /// Counts again before removing, so when the inventory holds fewer than amount it returns false
    /// and nothing is taken.
    /// </summary>
    internal static bool TryConsumeCurrency(Inventory inventory, int amount)
    {
        if (amount <= 0)
        {
            return true;
        }

        var currencySharedName = GetCurrencySharedName();
        if (currencySharedName.Length == 0)
        {
            return false;
        }

        if (inventory.CountItems(currencySharedName) < amount)
        {
            return false;
        }

        inventory.RemoveItem(currencySharedName, amount);
        return true;
    }

    /// <summary>
    /// Re-localizes on every call, so the name follows the current language.
    /// </summary>
    internal static string GetCurrencyDisplayName()
    {
        EnsureCurrencyCache();
        RefreshCurrencyDisplayName();
        return _currencyDisplayName ?? string.Empty;
    }

    private static string GetCurrencySharedName()
    {
        EnsureCurrencyCache();
        return _currencySharedName ?? string.Empty;
    }

    /// <summary>
    /// Re-resolves only when the prefab name or the game databases differ from the snapshot.
    /// Comparing the item count means items added later to the same ObjectDB trigger a retry.
    /// Shared and display names are cleared first, so any failed step below leaves the currency
    /// invalid until the next change.
    /// </summary>
    private static void EnsureCurrencyCache()
    {
        var prefabName = GetCurrencyPrefabName();
        var prefabChanged = !string.Equals(_currencyPrefabName, prefabName, StringComparison.Ordinal);
        // With no ObjectDB the count side compares against 0.
        var databaseChanged = _currencyDb != ObjectDB.instance
                           || _currencyScene != ZNetScene.instance
                           || _currencyItemCount != (ObjectDB.instance?.m_items.Count ?? 0);
        if (!prefabChanged && !databaseChanged)
        {
            RefreshCurrencyDisplayName();
            return;
        }

        _currencyDb = ObjectDB.instance;
        _currencyScene = ZNetScene.instance;
        _currencyItemCount = ObjectDB.instance?.m_items.Count ?? 0;
        _currencyPrefabName = prefabName;
        _currencySharedName = string.Empty;
        _currencyDisplayName = string.Empty;
        _warnedCurrencyPrefabMissing = false;
        _warnedCurrencyItemDropMissing = false;

        if (prefabName.Length == 0)
        {
            return;
        }

        // Searches ObjectDB first, then ZNetScene; Unity's bool conversion treats a destroyed
        // object the same as null.
        GameObject? prefab = null;
        if (ObjectDB.instance != null)
        {
            prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        }

        if (!prefab && ZNetScene.instance != null)
        {
            prefab = ZNetScene.instance.GetPrefab(prefabName);
        }

        if (!prefab)
        {
            WarnOnce(ref _warnedCurrencyPrefabMissing, $"RepairCost: currency prefab '{prefabName}' was not found in ObjectDB/ZNetScene.");
            return;
        }

        var itemDrop = prefab!.GetComponent<ItemDrop>();
        if (!itemDrop)
        {
            WarnOnce(ref _warnedCurrencyItemDropMissing, $"RepairCost: prefab '{prefabName}' does not contain ItemDrop.");
            return;
        }

        // A blank m_name leaves the currency invalid without logging a warning.
        var sharedName = itemDrop.m_itemData.m_shared.m_name ?? string.Empty;
        if (string.IsNullOrWhiteSpace(sharedName))
        {
            return;
        }

        _currencySharedName = sharedName.Trim();
        // NOTE: Some currency "display names" are not resolvable in all runtime contexts.
        // Always resolve using the item's current m_name and fall back to that raw value.
        RefreshCurrencyDisplayName();
    }

    /// <summary>
    /// Keeps the previous display name when there is no shared name; otherwise it uses the
    /// localized name or falls back to the raw token.
    /// </summary>
    private static void RefreshCurrencyDisplayName()
    {
        var sharedName = _currencySharedName ?? string.Empty;
        if (sharedName.Length == 0)
        {
            return;
        }

        var displayName = Localize(sharedName);
        _currencyDisplayName = displayName.Length > 0 ? displayName : sharedName;
    }

    private static string GetCurrencyPrefabName()
    {
        var configured = RepairCostProgressionCurrency.GetEffectiveCurrencyPrefabName();

        return string.IsNullOrWhiteSpace(configured) ? string.Empty : configured.Trim();
    }

    private static void WarnOnce(ref bool flag, string message)
    {
        if (flag)
        {
            return;
        }

        flag = true;
        RepairCostPlugin.Log?.LogWarning(message);
    }

    /// <summary>
    /// Returns the first worn item, in GetWornItems order, that gui.CanRepair accepts. A null gui
    /// or no local player gives false with item left null.
    /// </summary>
    internal static bool TryGetNextRepairableItem(InventoryGui? gui, out ItemDrop.ItemData? item)
    {
        item = null;

        var player = Player.m_localPlayer;
        if (!player)
        {
            return false;
        }

        var wornItems = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(wornItems);
        foreach (var candidate in wornItems)
        {
            if (gui == null || !gui.CanRepair(candidate))
            {
                continue;
            }

            item = candidate;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Cost is ceil(maxCost × missing fraction × quality multiplier), kept between 1 and
    /// ceil(maxCost × multiplier). For example, maxCost 10, durability 25/100 and multiplier 2 give
    /// ceil(10 × 0.75 × 2) = 15 against a cap of 20, so 15. Durability 99.99/100 gives ceil(0.001)
    /// = 1.
    /// </summary>
    internal static int GetRepairCost(ItemDrop.ItemData? item)
    {
        if (!ShouldUseRepairCost(item))
        {
            return 0;
        }

        var maxDurability = item!.GetMaxDurability();
        // An item at full durability, or with no positive maximum, is repaired for free.
        if (maxDurability <= 0f || item.m_durability >= maxDurability)
        {
            return 0;
        }

        var missingFraction = 1f - Mathf.Clamp01(item.m_durability / maxDurability);
        if (missingFraction <= 0f)
        {
            return 0;
        }

        // A negative configured maximum clamps to 0, which turns off charging entirely.
        var maxCost = Mathf.Max(0, RepairCostPlugin.CE_MaxRepairCost.Value);
        if (maxCost <= 0)
        {
            return 0;
        }

        var qualityMultiplier = GetQualityMultiplier(item);
        var scaledCost = Mathf.CeilToInt(maxCost * missingFraction * qualityMultiplier);
        var qualityCap = Mathf.Max(1, Mathf.CeilToInt(maxCost * qualityMultiplier));
        if (scaledCost < 1)
        {
            scaledCost = 1;
        }

        if (scaledCost > qualityCap)
        {
            scaledCost = qualityCap;
        }

        return scaledCost;
    }

    /// <summary>
    /// Matches the exact m_dropPrefab name; an item with no drop prefab is never bypassed.
    /// </summary>
    internal static bool IsBypassedItem(ItemDrop.ItemData? item)
    {
        if (item == null)
        {
            return false;
        }

        RefreshBypassCache();
        var prefabName = item.m_dropPrefab ? item.m_dropPrefab.name : string.Empty;
        if (prefabName.Length == 0)
        {
            return false;
        }

        return _bypassPrefabs.Contains(prefabName);
    }

    /// <summary>
    /// Only items that use durability, can be repaired and are not on the bypass list are charged.
    /// </summary>
    private static bool ShouldUseRepairCost(ItemDrop.ItemData? item)
    {
        if (item == null)
        {
            return false;
        }

        // Keep scope narrow: only durability-based items that the game treats as reparable.
        if (!item.m_shared.m_useDurability)
        {
            return false;
        }

        if (!item.m_shared.m_canBeReparied)
        {
            return false;
        }

        if (IsBypassedItem(item))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Applies the same three checks as ShouldUseRepairCost to decide whether the tooltip shows a
    /// cost.
    /// </summary>
    private static bool ShouldShowRepairCost(ItemDrop.ItemData? item)
    {
        if (item == null)
        {
            return false;
        }

        if (!item.m_shared.m_useDurability)
        {
            return false;
        }

        if (!item.m_shared.m_canBeReparied)
        {
            return false;
        }

        if (IsBypassedItem(item))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Multiplier is 1 + (quality − 1) × factor with quality floored at 1; for example, factor 0.25
    /// at quality 4 gives 1.75. A factor of zero or less gives 1 for every quality.
    /// </summary>
    private static float GetQualityMultiplier(ItemDrop.ItemData? item)
    {
        if (item == null)
        {
            return 1f;
        }

        var factor = Mathf.Max(0f, RepairCostPlugin.CE_QualityCostFactor.Value);
        if (factor <= 0f)
        {
            return 1f;
        }

        var quality = Mathf.Max(1, item.m_quality);
        return 1f + ((quality - 1) * factor);
    }

    /// <summary>
    /// Splits on commas, trims each entry and drops empty ones, so " Wood, ,Stone" yields Wood and
    /// Stone. A null config value is treated as empty, and a config edit takes effect on the next
    /// lookup.
    /// </summary>
    private static void RefreshBypassCache()
    {
        var configured = RepairCostPlugin.CE_BypassPrefabNames.Value ?? string.Empty;
        if (string.Equals(_bypassRaw, configured, StringComparison.Ordinal))
        {
            return;
        }

        _bypassRaw = configured;
        _bypassPrefabs.Clear();
        if (_bypassRaw.Length == 0)
        {
            return;
        }

        var parts = _bypassRaw.Split(',');
        foreach (var part in parts)
        {
            var token = part.Trim();
            if (token.Length == 0)
            {
                continue;
            }

            _bypassPrefabs.Add(token);
        }
    }

    /// <summary>
    /// Fills {0} with the cost, {1} with the currency name and {2} with the item name. Returns
    /// empty when the currency is invalid, so the caller can fall back.
    /// </summary>
    internal static string BuildMissingCurrencyMessage(ItemDrop.ItemData? item, int cost)
    {
        if (!HasValidCurrency())
        {
            return string.Empty;
        }

        var currencyName = GetCurrencyDisplayName();
        if (currencyName.Length == 0)
        {
            return string.Empty;
        }

        return FormatLocalized(
            "$repaircost_msg_need_currency",
            cost.ToString(CultureInfo.InvariantCulture),
            currencyName,
            GetItemDisplayName(item));
    }

    internal static string GetInvalidCurrencyMessage()
    {
        return Localize("$repaircost_msg_invalid_currency");
    }

    /// <summary>
    /// Prefers the missing-currency message, falls back to the invalid-currency text, and shows
    /// nothing if both resolve to empty.
    /// </summary>
    private static void ShowRepairBlockedMessage(Player player, ItemDrop.ItemData? item, int cost)
    {
        var message = BuildMissingCurrencyMessage(item, cost);
        if (string.IsNullOrWhiteSpace(message))
        {
            message = GetInvalidCurrencyMessage();
        }

        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        player.Message(MessageHud.MessageType.Center, message);
    }

    /// <summary>
    /// The line starts with a newline so it can be appended to an existing tooltip. With no valid
    /// currency it shows the red invalid-currency label; otherwise it uses the configured
    /// can-afford or cannot-afford colour, falling back to fixed hex values. With no local player,
    /// canAfford is false.
    /// </summary>
    internal static string BuildTooltipLine(ItemDrop.ItemData? item)
    {
        if (!RepairCostPlugin.CE_Enabled.Value)
        {
            return string.Empty;
        }

        if (!ShouldShowRepairCost(item))
        {
            return string.Empty;
        }

        var repairCost = GetRepairCost(item);
        if (repairCost <= 0)
        {
            return string.Empty;
        }

        if (!HasValidCurrency())
        {
            var invalidCurrencyLabel = Localize("$repaircost_tooltip_invalid_currency");
            if (invalidCurrencyLabel.Length == 0)
            {
                return string.Empty;
            }

            return $"\n<color=#FF3B3B>{invalidCurrencyLabel}</color>";
        }

        var currencyName = GetCurrencyDisplayName();
        if (currencyName.Length == 0)
        {
            return string.Empty;
        }

        var player = Player.m_localPlayer;
        var canAfford = player && HasEnoughCurrency(player.GetInventory(), repairCost);
        var fallbackColor = canAfford ? "#32CD32" : "#FF3B3B";
        var configuredColor = canAfford
            ? RepairCostPlugin.CE_TextColorCanAfford.Value
            : RepairCostPlugin.CE_TextColorCannotAfford.Value;
        var color = SanitizeColor(configuredColor, fallbackColor);

        var repairCostText = FormatLocalized(
            "$repaircost_tooltip_cost",
            repairCost.ToString(CultureInfo.InvariantCulture),
            currencyName);
        if (repairCostText.Length == 0)
        {
            return string.Empty;
        }

        return $"\n<color={color}>{repairCostText}</color>";
    }

    /// <summary>
    /// Skips empty tooltips and tooltips that already contain this exact line, so running more than
    /// one postfix on the same text adds the line only once.
    /// </summary>
    private static void AppendRepairCostLine(ItemDrop.ItemData? item, ref string tooltip)
    {
        if (!RepairCostPlugin.CE_Enabled.Value)
        {
            return;
        }

        if (item == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(tooltip))
        {
            return;
        }

        var line = BuildTooltipLine(item);
        if (line.Length == 0)
        {
            return;
        }

        if (tooltip.Contains(line))
        {
            return;
        }

        tooltip += line;
    }

    /// <summary>
    /// Requires a leading '#', so named colours that TryParseHtmlString would accept, such as
    /// "red", still fall back.
    /// </summary>
    private static string SanitizeColor(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var trimmed = value.Trim();
        if (!trimmed.StartsWith("#", StringComparison.Ordinal))
        {
            return fallback;
        }

        return ColorUtility.TryParseHtmlString(trimmed, out _)
            ? trimmed
            : fallback;
    }

    /// <summary>
    /// Returning true lets the original repair run and false skips it. Charging happens before the
    /// repair, and only for a positive cost; when the plugin is disabled, there is no player,
    /// nothing is repairable, or the repair is free, the original runs untouched.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.RepairOneItem))]
    private static class InventoryGui_RepairOneItem_ChargeCurrency
    {
        private static bool Prefix(InventoryGui __instance)
        {
            if (!RepairCostPlugin.CE_Enabled.Value)
            {
                return true;
            }

            var player = Player.m_localPlayer;
            if (!player)
            {
                return true;
            }

            if (!TryGetNextRepairableItem(__instance, out var item) || item == null)
            {
                return true;
            }

            var cost = GetRepairCost(item);
            if (cost <= 0)
            {
                return true;
            }

            var inventory = player.GetInventory();
            if (HasEnoughCurrency(inventory, cost))
            {
                if (TryConsumeCurrency(inventory, cost))
                {
                    return true;
                }
            }

            // Reached when the player cannot afford the cost or removal fails; the repair is
            // cancelled.
            ShowRepairBlockedMessage(player, item, cost);
            return false;
        }
    }

    /// <summary>
    /// Appends the cost line to the result of the instance GetTooltip(int) overload.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(int) })]
    private static class ItemData_GetTooltip_AppendRepairCost
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
        {
            AppendRepairCostLine(__instance, ref __result);
        }
    }

    /// <summary>
    /// Appends the cost line to the result of the static GetTooltip overload, using its item
    /// argument, which may be null.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    private static class ItemData_GetTooltipStatic_AppendRepairCost
    {
        private static void Postfix(ItemDrop.ItemData? item, ref string __result)
        {
            AppendRepairCostLine(item, ref __result);
        }
    }
}
