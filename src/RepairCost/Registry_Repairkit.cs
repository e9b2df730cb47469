/*
 * Defines eight repair-kit items, tiers T0 through T7, each created through ItemManager.Item with
 * the same "rd_repair" and "assets" arguments and its own prefab name, then given a crafting
 * recipe. Every tier uses the same station and level and the same craft amount; only the three
 * ingredients and their counts change from tier to tier.
 */
namespace RepairCost
{
    internal static class Registry_Repairkit
    {
        public static void RegistryRepairkit()
        {
			//T0
			ItemManager.Item repair_kit_t0 = new ItemManager.Item("rd_repair", "RD_repair_kit_t0", "assets");
			// All eight tiers need only a level 1 Workbench, so changing the level here affects
			// just this one tier.
			repair_kit_t0.Crafting.Add(ItemManager.CraftingTable.Workbench, 1);
			// One craft consumes the ingredients below once and gives ten kits, so 2
			// LeatherScraps, 2 Stone and 2 Resin yield 10 T0 kits.
			repair_kit_t0.CraftAmount = 10;
			// Ingredients are named by prefab name as plain strings, and every line in every tier
			// passes 0 as the third argument.
			repair_kit_t0.RequiredItems.Add("LeatherScraps", 2, 0);
			repair_kit_t0.RequiredItems.Add("Stone", 2, 0);
			repair_kit_t0.RequiredItems.Add("Resin", 2, 0);

			//T1
			ItemManager.Item repair_kit_t1 = new ItemManager.Item("rd_repair", "RD_repair_kit_t1", "assets");
			repair_kit_t1.Crafting.Add(ItemManager.CraftingTable.Workbench, 1);
			repair_kit_t1.CraftAmount = 10;
			// T1 keeps Resin at 2 but replaces LeatherScraps and Stone with one DeerHide and two
			// Flint.
			repair_kit_t1.RequiredItems.Add("DeerHide", 1, 0);
			repair_kit_t1.RequiredItems.Add("Resin", 2, 0);
			repair_kit_t1.RequiredItems.Add("Flint", 2, 0);

			//T2
            ItemManager.Item repair_kit_t2 = new ItemManager.Item("rd_repair", "RD_repair_kit_t2", "assets");
			repair_kit_t2.Crafting.Add(ItemManager.CraftingTable.Workbench, 1);
			repair_kit_t2.CraftAmount = 10;
			repair_kit_t2.RequiredItems.Add("Resin", 2, 0);
			repair_kit_t2.RequiredItems.Add("DeerHide", 2, 0);
			repair_kit_t2.RequiredItems.Add("Copper", 1, 0);

			//T3
			ItemManager.Item repair_kit_t3 = new ItemManager.Item("rd_repair", "RD_repair_kit_t3", "assets");
			repair_kit_t3.Crafting.Add(ItemManager.CraftingTable.Workbench, 1);
			repair_kit_t3.CraftAmount = 10;
			// From T3 onward Resin rises to 4 per craft, and one unit of metal sets the tier.
			repair_kit_t3.RequiredItems.Add("Resin", 4, 0);
			repair_kit_t3.RequiredItems.Add("Iron", 1, 0);
			repair_kit_t3.RequiredItems.Add("LeatherScraps", 2, 0);

			//T4
			ItemManager.Item repair_kit_t4 = new ItemManager.Item("rd_repair", "RD_repair_kit_t4", "assets");
			repair_kit_t4.Crafting.Add(ItemManager.CraftingTable.Workbench, 1);
			repair_kit_t4.CraftAmount = 10;
			repair_kit_t4.RequiredItems.Add("Resin", 4, 0);
			repair_kit_t4.RequiredItems.Add("Silver", 1, 0);
			repair_kit_t4.RequiredItems.Add("WolfPelt", 1, 0);

			//T5
			ItemManager.Item repair_kit_t5 = new ItemManager.Item("rd_repair", "RD_repair_kit_t5", "assets");
			repair_kit_t5.Crafting.Add(ItemManager.CraftingTable.Workbench, 1);
			repair_kit_t5.CraftAmount = 10;
			repair_kit_t5.RequiredItems.Add("Resin", 4, 0);
			repair_kit_t5.RequiredItems.Add("BlackMetal", 1, 0);
			repair_kit_t5.RequiredItems.Add("LoxPelt", 1, 0);

			//T6
			ItemManager.Item repair_kit_t6 = new ItemManager.Item("rd_repair", "RD_repair_kit_t6", "assets");
			repair_kit_t6.Crafting.Add(ItemManager.CraftingTable.Workbench, 1);
			repair_kit_t6.CraftAmount = 10;
			repair_kit_t6.RequiredItems.Add("Resin", 4, 0);
			// Bronze is the only metal required at 2 per craft; every other tier's metal is 1.
			repair_kit_t6.RequiredItems.Add("Bronze", 2, 0);
			repair_kit_t6.RequiredItems.Add("ScaleHide", 1, 0);

			//T7
			ItemManager.Item repair_kit_t7 = new ItemManager.Item("rd_repair", "RD_repair_kit_t7", "assets");
			repair_kit_t7.Crafting.Add(ItemManager.CraftingTable.Workbench, 1);
			repair_kit_t7.CraftAmount = 10;
			// The top tier uses the largest Resin count, 6, together with FlametalNew and AskHide.
			repair_kit_t7.RequiredItems.Add("Resin", 6, 0);
			repair_kit_t7.RequiredItems.Add("FlametalNew", 1, 0);
			repair_kit_t7.RequiredItems.Add("AskHide", 1, 0);
		}
	}
}
