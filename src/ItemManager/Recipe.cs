/*
 * Holds recipe inputs: an attribute carrying a name string, a list of resource requirements with a
 * free flag, and a list of crafting station and level pairs. Each Add appends one entry, and
 * nothing here checks for duplicates.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ItemManager
{
    /// <summary>
    /// Attribute that stores only the string passed to its constructor.
    /// </summary>
    public class InternalName : Attribute
    {
        public readonly string internalName;
        public InternalName(string internalName) => this.internalName = internalName;
    }

    [PublicAPI]
    public class RequiredResourceList
    {
        /// <summary>
        /// Fixed amount; the requirement's amountConfig is left unset.
        /// </summary>
        public void Add(string itemName, int amount, int quality = 0) => 
            Requirements.Add(new Requirement { itemName = itemName, amount = amount, quality = quality});
        
        /// <summary>
        /// Amount comes from a config entry; the plain amount field is left at its default.
        /// </summary>
        public void Add(string itemName, ConfigEntry<int> amountConfig, int quality = 0) =>
            Requirements.Add(new Requirement { itemName = itemName, amountConfig = amountConfig, quality = quality });

        public readonly List<Requirement> Requirements = new List<Requirement>();
        /// <summary>
        /// Flag stored next to the list; nothing here clears Requirements when it is set.
        /// </summary>
        public bool Free = false;
    }

    [PublicAPI]
    public class CraftingStationList
    {
        public void Add(CraftingTable table, int level) => Stations.Add(new CraftingStationConfig { Table = table, level = level });

        /// <summary>
        /// A named table is stored as CraftingTable.Custom with its name in custom.
        /// </summary>
        public void Add(string customTable, int level) =>
            Stations.Add(new CraftingStationConfig { Table = CraftingTable.Custom, level = level, custom = customTable });

        public readonly List<CraftingStationConfig> Stations = new List<CraftingStationConfig>();
    }
}
