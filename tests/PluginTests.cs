/*
 * Checks the loaded plug-in end to end: the settings file it writes and their ServerSync
 * registration, the Harmony patches, the repair kit items and recipes, the item-manager helpers,
 * and the reloading of settings after the file is edited. xUnit builds a new instance per test, so
 * the constructor empties the inventory before each one. State changed inside a test is restored
 * in finally.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using ItemManager;
using ServerSync;
using UnityEngine;
using Xunit;

namespace RepairCost.Tests
{
    public class PluginTests
    {
        public PluginTests() => Host.EmptyInventory();

        [Fact]
        public void Start_WritesEverySetting_RegistersThemWithServerSync_AndPatches()
        {
            var text = File.ReadAllText(Path.Combine(Host.ConfigPath, "caldebex.RepairCost.cfg"));
            foreach (var section in new[] { "01 - General", "02 - Repair Cost", "03 - Currency Progression", "04 - Tooltip" })
            {
                Assert.Contains($"[{section}]", text);
            }

            Assert.Contains("LockConfiguration = True", text);
            var descriptions = text.Split('\n').Where(line => line.StartsWith("## ")).Select(line => line.TrimEnd()).ToList();
            // Sixteen description lines but fifteen synced ones, matching the fifteen entries
            // ServerSync holds below, so exactly one setting is not synced.
            Assert.Equal(16, descriptions.Count);
            Assert.Equal(15, descriptions.Count(line => line.EndsWith(" [Synced with Server]")));

            // The sync object is a private static field, read by reflection; the null-forgiving
            // operators assume the field exists and is set.
            var configSync = (ConfigSync)typeof(RepairCostPlugin).GetField("ConfigSync", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            Assert.Equal("LockConfiguration", configSync.LockingConfigEntry.Key);
            Assert.Equal(15, configSync.SyncedEntries.Count);

            // GetTooltip appears twice because two methods of that name are patched; both sides
            // are sorted so only the set of names matters.
            Assert.Equal(new[] { "ObjectDB.Awake", "ItemData.GetTooltip", "ItemData.GetTooltip", "InventoryGui.RepairOneItem" }.OrderBy(name => name),
                Harmony.GetAllPatchedMethods().Select(method => $"{method.DeclaringType!.Name}.{method.Name}").OrderBy(name => name));
        }

        [Fact]
        public void RepairKits_AreItemsOfObjectDB_WithTheirRecipes()
        {
            // Eight tiers, 0 to 7; the prefab name and the item's name token differ only in prefix
            // and case.
            for (var tier = 0; tier < 8; tier++)
            {
                Assert.Equal($"$item_rd_repair_kit_t{tier}",
                    ObjectDB.instance.GetItemPrefab($"RD_repair_kit_t{tier}").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            }

            var kit = ObjectDB.instance.GetItemPrefab("RD_repair_kit_t3").GetComponent<ItemDrop>();
            var recipe = Assert.Single(ObjectDB.instance.m_recipes, recipe => recipe.m_item == kit);
            Assert.Equal(10, recipe.m_amount);
            Assert.Equal("piece_workbench", recipe.m_craftingStation.gameObject.name);
            Assert.Equal(1, recipe.m_minStationLevel);
            // Assert.Equal compares sequences, so the order of the requirements is checked too.
            Assert.Equal(new[] { ("Resin", 4), ("Iron", 1), ("LeatherScraps", 2) },
                recipe.m_resources.Select(requirement => (requirement.m_resItem.gameObject.name, requirement.m_amount)));
        }

        [Fact]
        public void ItemManagerLists_CustomStationAndConfigAmountReachTheRecipe_DropMaxDefaultsToMin()
        {
            var station = new GameObject("piece_custom_station");
            station.AddComponent<CraftingStation>();
            // Registering the station prefab lets the recipe find it by name.
            ZNetScene.instance.m_prefabs.Add(station);
            var amount = new ConfigFile(Path.Combine(Host.ConfigPath, "lists.cfg"), false).Bind("Recipe", "Resin", 3);
            var item = new Item("rd_repair", "RD_repair_kit_t0", "assets");
            item.Crafting.Add("piece_custom_station", 2);
            item.RequiredItems.Add("Resin", amount);
            // Set after the entry was handed to RequiredItems; the recipe expecting 7 rather than
            // 3 shows the amount is read when the recipe is built.
            amount.Value = 7;

            var original = ObjectDB.instance;
            try
            {
                var gameMain = new GameObject("_GameMain");
                // Kept inactive so Awake does not run until Resin is in m_items; activating it
                // runs Awake, after which the recipe is expected.
                gameMain.SetActive(false);
                var objectDB = gameMain.AddComponent<ObjectDB>();
                objectDB.m_items.Add(original.GetItemPrefab("Resin"));
                gameMain.SetActive(true);

                var recipe = Assert.Single(objectDB.m_recipes, recipe => recipe.m_craftingStation == station.GetComponent<CraftingStation>());
                Assert.Equal(2, recipe.m_minStationLevel);
                Assert.Equal(7, Assert.Single(recipe.m_resources).m_amount);
            }
            finally
            {
                // Puts the shared ObjectDB back for later tests, whatever the new component did to
                // the static.
                ObjectDB.instance = original;
            }

            var drops = new DropTargets();
            // No maximum is given, so the maximum takes the minimum: (2, 2).
            drops.Add("Troll", 0.5f, 2);
            Assert.Equal((2, 2), (drops.Drops[0].min, drops.Drops[0].max));
        }

        [Fact]
        public void SettingsFile_ReloadsAfterAnEdit_NotOnARemoteClient_NorAfterOnDestroy()
        {
            var path = Path.Combine(Host.ConfigPath, "caldebex.RepairCost.cfg");
            // Rewrites only the MaxRepairCost line of the settings file, leaving the rest as
            // written.
            void Edit(int cost) => File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), @"MaxRepairCost = \d+", $"MaxRepairCost = {cost}"));
            var tunic = Host.Give("ArmorLeatherChest", 1);
            tunic.m_durability = 50f;
            try
            {
                Edit(20);
                // Waits up to five seconds for the reload; a maximum of 20 with half the
                // durability missing gives 10, twice the 5 seen at the default of 10.
                Host.RunFrames(5, () => RepairCostPlugin.CE_MaxRepairCost.Value == 20);
                Assert.Equal(10, RepairCostLogic.GetRepairCost(tunic));

                // A ZNet that is not the server stands for a remote client, so the edit to 30 must
                // be ignored and the value stay 20.
                var remote = new GameObject("_ZNet").AddComponent<ZNet>();
                remote.m_isServer = false;
                Edit(30);
                Host.RunFrames(2);
                Assert.Equal(20, RepairCostPlugin.CE_MaxRepairCost.Value);
                Object.Destroy(remote.gameObject);

                // The 40 is written only 0.3 s before the plug-in object is destroyed, and neither
                // it nor the later 50 may take effect, so a pending reload must not outlive
                // OnDestroy.
                Edit(40);
                Host.RunFrames(0.3);
                Object.Destroy(World.PluginObject);
                Edit(50);
                Host.RunFrames(2);
                Assert.Equal(20, RepairCostPlugin.CE_MaxRepairCost.Value);
            }
            finally
            {
                // Only the in-memory value is restored to the default of 10.
                RepairCostPlugin.CE_MaxRepairCost.Value = 10;
            }
        }
    }
}
