/*
 * Drives repair costs through the game's own entry points: RepairOneItem on the host GUI, item
 * tooltips and RepairCostLogic.GetRepairCost. Each test gets a new instance whose field
 * initializer empties the inventory, and Tunic adds a leather chest at a chosen durability.
 * Blocked repairs are checked through the "[Center]" line captured from console output. Settings
 * and global keys changed by a test are reset in finally, since the plug-in state is shared.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace RepairCost.Tests
{
    public class RepairTests
    {
        /// <summary>
        /// Kits are counted by their name token, not their prefab name.
        /// </summary>
        const string KitT0 = "$item_rd_repair_kit_t0";
        readonly Inventory _inventory = Host.EmptyInventory();

        ItemDrop.ItemData Tunic(float durability)
        {
            var tunic = Host.Give("ArmorLeatherChest", 1);
            tunic.m_durability = durability;
            return tunic;
        }

        [Fact]
        public void Repair_TakesTheCostInKits_OrIsBlockedWithTheCentreMessage()
        {
            var tunic = Tunic(50f);
            Host.Give("RD_repair_kit_t0", 4);

            // Four kits against a cost of 5 block the repair: nothing is taken and durability
            // stays at 50.
            var output = Host.ConsoleOutput(World.Gui.RepairOneItem);
            Assert.Equal(50f, tunic.m_durability);
            Assert.Equal(4, _inventory.CountItems(KitT0));
            Assert.Contains("[Center] You need 5 Repair kit T0 to repair Leather tunic", output);

            // 4 + 3 = 7 kits; the repair takes 5, leaving 2, and restores full durability.
            Host.Give("RD_repair_kit_t0", 3);
            World.Gui.RepairOneItem();
            Assert.Equal(100f, tunic.m_durability);
            Assert.Equal(2, _inventory.CountItems(KitT0));
        }

        [Fact]
        public void Tooltip_ShowsTheCostOnce_InTheAffordColour_AndFallsBackFromAColourThatIsNotHex()
        {
            var tunic = Tunic(50f);
            var tooltip = tunic.GetTooltip();
            // With no kits the cost shows in red; a single match shows the line is added once
            // although two GetTooltip methods are patched.
            Assert.EndsWith("Durability: 50/100\n<color=#FF3B3B>Repair cost: 5 Repair kit T0</color>", tooltip);
            Assert.Single(Regex.Matches(tooltip, "Repair cost"));

            Host.Give("RD_repair_kit_t0", 5);
            // The static overload is patched too; with 5 kits the cost is affordable and shows in
            // green.
            Assert.EndsWith("\n<color=#32CD32>Repair cost: 5 Repair kit T0</color>", ItemDrop.ItemData.GetTooltip(tunic, 1, false, 0f, -1, false));

            try
            {
                // Three-digit hex is used as given, while a colour name and five-digit hex both
                // fall back to #32CD32.
                RepairCostPlugin.CE_TextColorCanAfford.Value = "#0F0";
                Assert.EndsWith("<color=#0F0>Repair cost: 5 Repair kit T0</color>", tunic.GetTooltip());
                RepairCostPlugin.CE_TextColorCanAfford.Value = "green";
                Assert.EndsWith("<color=#32CD32>Repair cost: 5 Repair kit T0</color>", tunic.GetTooltip());
                RepairCostPlugin.CE_TextColorCanAfford.Value = "#12345";
                Assert.EndsWith("<color=#32CD32>Repair cost: 5 Repair kit T0</color>", tunic.GetTooltip());
            }
            finally
            {
                RepairCostPlugin.CE_TextColorCanAfford.Value = "#32CD32";
            }
        }

        [Fact]
        public void Cost_FollowsMissingDurabilityAndQuality_AtLeastOne_AtMostTheQualityCap()
        {
            var axe = Host.Give("AxeBronze", 1);
            axe.m_durability = 50f;
            // Half the durability missing costs 5, and 0.1 missing still costs 1, never 0.
            Assert.Equal(5, RepairCostLogic.GetRepairCost(axe));
            axe.m_durability = 99.9f;
            Assert.Equal(1, RepairCostLogic.GetRepairCost(axe));

            // At quality 2 the cost rises to 6 at 75 durability and 11 at none.
            axe.m_quality = 2;
            axe.m_durability = 75f;
            Assert.Equal(6, RepairCostLogic.GetRepairCost(axe));
            axe.m_durability = 0f;
            Assert.Equal(11, RepairCostLogic.GetRepairCost(axe));
        }

        [Fact]
        public void Repair_IsFree_WhenDisabled_Bypassed_NotRepairable_OrWhole()
        {
            var hammer = Host.Give("Hammer", 1);
            hammer.m_durability = 20f;
            // A damaged hammer costs nothing, gets no tooltip line and is still fully repaired.
            Assert.Equal(0, RepairCostLogic.GetRepairCost(hammer));
            Assert.DoesNotContain("Repair cost", hammer.GetTooltip());
            World.Gui.RepairOneItem();
            Assert.Equal(100f, hammer.m_durability);

            // An item that uses durability but cannot be repaired costs 0, as does an undamaged
            // tunic.
            var torch = new ItemDrop.ItemData { m_shared = new ItemDrop.SharedData { m_useDurability = true, m_canBeReparied = false } };
            Assert.Equal(0, RepairCostLogic.GetRepairCost(torch));
            Assert.Equal(0, RepairCostLogic.GetRepairCost(Tunic(100f)));

            var tunic = Tunic(50f);
            try
            {
                // With the plug-in disabled the tooltip line is gone and repairing is free.
                RepairCostPlugin.CE_Enabled.Value = false;
                Assert.DoesNotContain("Repair cost", tunic.GetTooltip());
                World.Gui.RepairOneItem();
                Assert.Equal(100f, tunic.m_durability);
            }
            finally
            {
                RepairCostPlugin.CE_Enabled.Value = true;
            }
        }

        [Fact]
        public void InvalidCurrency_BlocksTheRepair_AndTheTooltipSaysSo()
        {
            var tunic = Tunic(50f);
            Host.Give("RD_repair_kit_t0", 10);
            try
            {
                // An unknown prefab name as the T0 currency blocks the repair even with 10 kits,
                // and the tooltip reports it in red.
                RepairCostPlugin.CE_CurrencyPrefab_T0.Value = "RD_repair_kit_missing";
                var output = Host.ConsoleOutput(World.Gui.RepairOneItem);
                Assert.Equal(50f, tunic.m_durability);
                Assert.Contains("[Center] Repair blocked, the repair currency item was not found", output);
                Assert.EndsWith("\n<color=#FF3B3B>Repair cost: invalid currency</color>", tunic.GetTooltip());
            }
            finally
            {
                RepairCostPlugin.CE_CurrencyPrefab_T0.Value = "RD_repair_kit_t0";
            }
        }

        [Fact]
        public void Currency_IsTheKitOfTheHighestUnlockedKey_OrT0WithoutKeysOrProgression()
        {
            var tunic = Tunic(50f);
            foreach (var tier in new[] { 0, 1, 3 }) Host.Give($"RD_repair_kit_t{tier}", 5);
            int Kits(int tier) => _inventory.CountItems($"$item_rd_repair_kit_t{tier}");

            // With no global keys the cost is paid in T0: all 5 go, T1 and T3 stay at 5.
            World.Gui.RepairOneItem();
            Assert.Equal((0, 5, 5), (Kits(0), Kits(1), Kits(3)));

            try
            {
                // With these two keys set, T3 pays all 5 while T1 is untouched, so the highest
                // unlocked tier is used.
                ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                tunic.m_durability = 50f;
                World.Gui.RepairOneItem();
                Assert.Equal((5, 0), (Kits(1), Kits(3)));

                // With progression off, T0 pays again even though the keys are still set.
                RepairCostPlugin.CE_EnableCurrencyProgression.Value = false;
                Host.Give("RD_repair_kit_t0", 5);
                tunic.m_durability = 50f;
                World.Gui.RepairOneItem();
                Assert.Equal((0, 5), (Kits(0), Kits(1)));
            }
            finally
            {
                RepairCostPlugin.CE_EnableCurrencyProgression.Value = true;
                ZoneSystem.instance.RemoveGlobalKey("defeated_bonemass");
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
            }
        }
    }
}
