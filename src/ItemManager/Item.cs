/*
 * Loads item prefabs from asset bundles embedded in the assembly and adds them, with their
 * recipes, to ObjectDB when it wakes. Each Item constructor loads its prefab and appends itself to
 * a static list; a Harmony postfix on ObjectDB.Awake then adds the prefabs to m_items and builds
 * one recipe per configured crafting station. Items must therefore be constructed before ObjectDB
 * wakes to take part.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace ItemManager
{
    public enum CraftingTable
    {
        /// <summary>
        /// StationName reads this attribute to get the ZNetScene prefab name of the station.
        /// </summary>
        [InternalName("piece_workbench")] Workbench,
        Custom
    }

    public enum Trader
    {
        None
    }

    public class Requirement
    {
        public string itemName = "";
        public int amount = 1;
        /// <summary>
        /// When set, its value at the time ObjectDB wakes overrides amount.
        /// </summary>
        public ConfigEntry<int> amountConfig;
        public int quality = 0;
    }

    public class CraftingStationConfig
    {
        public CraftingTable Table;
        public int level;
        public string custom;
    }

    public class DropTarget
    {
        public string creature;
        public int min;
        public int max;
        public float chance;
        public bool levelMultiplier = true;
    }

    [PublicAPI]
    public class Item
    {
        internal static readonly List<Item> registeredItems = new List<Item>();
        private static readonly Dictionary<string, AssetBundle> bundles = new Dictionary<string, AssetBundle>();

        public readonly GameObject Prefab;
        public readonly CraftingStationList Crafting = new CraftingStationList();
        public readonly RequiredResourceList RequiredItems = new RequiredResourceList();
        public int CraftAmount = 1;

        /// <summary>
        /// Loads the prefab from the asset bundle embedded in this plug-in as folderName/assetBundleFileName.
        /// </summary>
        public Item(string assetBundleFileName, string prefabName, string folderName)
        {
            string resourceName = $"{folderName}.{assetBundleFileName}";
            // Bundles are cached by resource name, so several items from one bundle read the
            // stream only once; the name is used exactly as folderName.assetBundleFileName.
            if (!bundles.TryGetValue(resourceName, out AssetBundle bundle))
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                bundles[resourceName] = bundle = AssetBundle.LoadFromStream(stream);
            }

            Prefab = bundle.LoadAsset<GameObject>(prefabName);
            registeredItems.Add(this);
        }

        /// <summary>
        /// Custom stations use the custom string; others read the enum member's InternalName, so
        /// Workbench gives piece_workbench.
        /// </summary>
        private static string StationName(CraftingStationConfig station) => station.Table == CraftingTable.Custom
            ? station.custom
            : typeof(CraftingTable).GetMember(station.Table.ToString())[0].GetCustomAttribute<InternalName>().internalName;

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake_AddItems
        {
            private static void Postfix(ObjectDB __instance)
            {
                // Skips prefabs already in m_items, so none is listed twice.
                foreach (Item item in registeredItems.Where(item => !__instance.m_items.Contains(item.Prefab)))
                {
                    __instance.m_items.Add(item.Prefab);
                }

                foreach (Item item in registeredItems)
                {
                    // One recipe per station, so an item with no stations gets no recipe here.
                    foreach (CraftingStationConfig station in item.Crafting.Stations)
                    {
                        // Stations and resources resolve to null when their names are not found;
                        // resources are looked up after the first loop, so one registered item can
                        // be another's ingredient.
                        __instance.m_recipes.Add(new Recipe
                        {
                            m_item = item.Prefab.GetComponent<ItemDrop>(),
                            m_amount = item.CraftAmount,
                            m_craftingStation = ZNetScene.instance.GetPrefab(StationName(station))?.GetComponent<CraftingStation>(),
                            m_minStationLevel = station.level,
                            m_resources = item.RequiredItems.Requirements.Select(requirement => new Piece.Requirement
                            {
                                m_resItem = __instance.GetItemPrefab(requirement.itemName)?.GetComponent<ItemDrop>(),
                                m_amount = requirement.amountConfig?.Value ?? requirement.amount
                            }).ToArray()
                        });
                    }
                }
            }
        }
    }
}
