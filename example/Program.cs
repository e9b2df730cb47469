// The example host: plays the loader's and the game's part around the plug-in. It builds a small
// world, loads the plug-in as the loader does, wakes ObjectDB after it, runs frames and takes the
// player's commands from standard input.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using RepairCost;
using UnityEngine;

public static class World
{
    /// <summary>
    /// Each becomes a prefab whose item name equals its prefab name and that uses no durability,
    /// e.g. give Iron 5.
    /// </summary>
    static readonly string[] Resources =
    {
        "LeatherScraps", "Stone", "Resin", "DeerHide", "Flint", "Copper", "Iron", "Silver", "WolfPelt",
        "BlackMetal", "LoxPelt", "Bronze", "ScaleHide", "FlametalNew", "AskHide"
    };

    /// <summary>
    /// Kept so that quit can destroy it, which sends OnDestroy to the plug-in component on it.
    /// </summary>
    public static GameObject PluginObject;
    public static InventoryGui Gui;

    /// <summary>
    /// The player holds a bronze axe (quality 2, 60/150), a leather tunic (50/100) and a hammer
    /// (20/100), and no repair kits.
    /// </summary>
    public static void Build(string configPath)
    {
        // Must come before the plug-in component is added, since BaseUnityPlugin's constructor
        // builds the settings file path from Paths.ConfigPath.
        Paths.ConfigPath = configPath;
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        var workbench = new GameObject("piece_workbench");
        workbench.AddComponent<CraftingStation>();
        // These wake at once and set their instance fields ahead of ObjectDB, whose Awake postfix
        // in Item.cs reads ZNetScene.instance for recipe stations.
        new GameObject("_NetScene").AddComponent<ZNetScene>().m_prefabs.Add(workbench);

        PluginObject = new GameObject("BepInEx_Manager");
        // Added to an active object, so the plug-in's Awake runs here, before ObjectDB has woken.
        PluginObject.AddComponent<RepairCostPlugin>();

        // Filled while inactive, as a scene object is before it wakes.
        var gameMain = new GameObject("_GameMain");
        gameMain.SetActive(false);
        var objectDB = gameMain.AddComponent<ObjectDB>();
        objectDB.m_items.AddRange(Resources.Select(name => Prefab(name, name, false)));
        var axe = Prefab("AxeBronze", "Bronze axe", true);
        var tunic = Prefab("ArmorLeatherChest", "Leather tunic", true);
        var hammer = Prefab("Hammer", "Hammer", true);
        objectDB.m_items.AddRange(new[] { axe, tunic, hammer });
        // Activation wakes ObjectDB only now, with every prefab already in m_items, so Awake and
        // any patches on it see the full list.
        gameMain.SetActive(true);

        // Player's Awake sets Player.m_localPlayer, which the command loop and
        // InventoryGui.RepairOneItem read.
        var inventory = new GameObject("Player").AddComponent<Player>().GetInventory();
        var axeItem = inventory.AddItem(axe, 1);
        // With the default maximum 100 and 50 per level, quality 2 gives 100 + 1 × 50 = 150, so
        // the axe is at 60/150.
        axeItem.m_quality = 2;
        axeItem.m_durability = 60f;
        // AddItem starts each stack at full durability, so the worn values are written afterwards.
        inventory.AddItem(tunic, 1).m_durability = 50f;
        inventory.AddItem(hammer, 1).m_durability = 20f;
        Gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
    }

    static GameObject Prefab(string prefabName, string itemName, bool useDurability)
    {
        var prefab = new GameObject(prefabName);
        var shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = itemName;
        shared.m_useDurability = useDurability;
        return prefab;
    }
}

public static class Program
{
    const string Help = "Commands: tooltip, repair, give PREFAB N, key NAME, quit";

    public static void Main(string[] args)
    {
        World.Build(Path.GetFullPath(args.Length > 0 ? args[0] : "config"));
        var commands = new BlockingCollection<string>();
        // Input is read on its own thread so frames keep running between lines; as a background
        // thread it cannot keep the process alive after Main returns.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true }.Start();

        Console.WriteLine(Help);
        while (true)
        {
            Frame.Run();
            // Waits up to 16 ms; a timeout with input still open just runs another frame, and
            // after end of input the loop acts as quit.
            if (!commands.TryTake(out var command, 16))
            {
                if (!commands.IsCompleted) continue;
                command = "quit";
            }

            // A blank line gives no words, so FirstOrDefault is null and case null does nothing.
            var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var inventory = Player.m_localPlayer.GetInventory();
            try
            {
                switch (words.FirstOrDefault())
                {
                    case "tooltip":
                        inventory.GetAllItems().ForEach(item => Console.WriteLine(Localization.instance.Localize(item.GetTooltip()) + "\n"));
                        break;
                    case "repair":
                        World.Gui.RepairOneItem();
                        ShowInventory(inventory);
                        break;
                    case "give":
                        // A missing word throws IndexOutOfRangeException, a non-number
                        // FormatException, and an unknown prefab name NullReferenceException
                        // inside AddItem; all three are caught below.
                        inventory.AddItem(ObjectDB.instance.GetItemPrefab(words[1]), int.Parse(words[2]));
                        ShowInventory(inventory);
                        break;
                    case "key":
                        ZoneSystem.instance.SetGlobalKey(words[1]);
                        break;
                    case "quit":
                        UnityEngine.Object.Destroy(World.PluginObject);
                        return;
                    case null:
                        break;
                    default:
                        Console.WriteLine(Help);
                        break;
                }
            }
            catch (Exception error) when (error is IndexOutOfRangeException || error is FormatException || error is NullReferenceException)
            {
                Console.WriteLine($"Could not run '{command}': give needs an item of ObjectDB and a number, key needs a name.");
            }
        }
    }

    static void ShowInventory(Inventory inventory)
    {
        foreach (var item in inventory.GetAllItems())
        {
            var durability = item.m_shared.m_useDurability ? $", durability {item.m_durability:0}/{item.GetMaxDurability():0}" : "";
            Console.WriteLine($"{Localization.instance.Localize(item.m_shared.m_name)} x{item.m_stack}{durability}");
        }
    }
}
