// Stand-in for the host game's own classes (global namespace): only what the plug-in reads or patches,
// and what the example host needs to set up a small world. No network, no rendering, no UI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => instance = this;

    /// <summary>
    /// Searches m_items by name on each call in this stub; the game looks names up in a hash table
    /// built when ObjectDB wakes, so prefabs added to m_items later are not found there until it is
    /// rebuilt.
    /// </summary>
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(prefab => prefab.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab.name == name);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>False on a client connected to a remote server.</summary>
    public bool m_isServer = true;

    void Awake() => instance = this;

    public bool IsServer() => m_isServer;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    readonly HashSet<string> m_globalKeys = new HashSet<string>();

    void Awake() => instance = this;

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability;
        public int m_quality = 1;
        public GameObject m_dropPrefab;

        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, 0f, stackOverride, false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool compact)
        {
            var text = $"{item.m_shared.m_name} x{(stackOverride < 0 ? item.m_stack : stackOverride)}\nQuality: {qualityLevel}";
            if (item.m_shared.m_useDurability) text += $"\nDurability: {item.m_durability:0}/{item.GetMaxDurability():0}";
            return text;
        }
    }

    public class SharedData
    {
        public string m_name = string.Empty;
        public bool m_useDurability;
        public bool m_canBeReparied = true;
        public float m_maxDurability = 100f;
        public float m_durabilityPerLevel = 50f;
    }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Adds a whole, new stack of the prefab's item.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var template = prefab.GetComponent<ItemDrop>().m_itemData;
        var item = new ItemDrop.ItemData { m_shared = template.m_shared, m_stack = amount, m_quality = template.m_quality, m_dropPrefab = prefab };
        item.m_durability = item.GetMaxDurability();
        m_inventory.Add(item);
        return item;
    }

    public int CountItems(string name) => m_inventory.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(item => item.m_shared.m_name == name).ToList())
        {
            var taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }

    /// <summary>Items that use durability and are below their maximum.</summary>
    public void GetWornItems(List<ItemDrop.ItemData> worn) =>
        worn.AddRange(m_inventory.Where(item => item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()));
}

public class InventoryGui : MonoBehaviour
{
    /// <summary>
    /// Only the item's m_canBeReparied flag is read here; the game also requires a crafting station
    /// at hand that matches the item's recipe.
    /// </summary>
    public bool CanRepair(ItemDrop.ItemData item) => item.m_shared.m_canBeReparied;

    /// <summary>Repairs the first worn item that can be repaired to full durability.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RepairOneItem()
    {
        var worn = new List<ItemDrop.ItemData>();
        Player.m_localPlayer.GetInventory().GetWornItems(worn);
        var item = worn.FirstOrDefault(CanRepair);
        if (item != null) item.m_durability = item.GetMaxDurability();
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    readonly Inventory m_inventory = new Inventory();

    void Awake() => m_localPlayer = this;

    public Inventory GetInventory() => m_inventory;

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {Localization.instance.Localize(msg)}");
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center = 2
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Replaces each $token that has a word; the others stay as they are.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", match => m_translations.TryGetValue(match.Groups[1].Value, out var word) ? word : match.Value);
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class CraftingStation : MonoBehaviour
{
}
