// Stand-in for the game's items and crafting: ItemDrop and its item data, Inventory (8x4 slots), ObjectDB,
// ZNetScene, Recipe, Piece requirements, CraftingStation, Fermenter and EffectList. A plain host with the
// members the plugin calls, and the fermenting the host asks for.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    [Serializable]
    public sealed class ItemData
    {
        public enum ItemType { None, Material, Consumable, Trophy }

        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public int m_stack = 1, m_quality = 1;
        public float m_durability = 100;
        public byte m_worldLevel;

        /// <summary>A copy that shares its shared data, as the game's does.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetMaxDurability() => m_shared.m_maxDurability;

        [Serializable]
        public sealed class SharedData
        {
            public string m_name = "", m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1, m_food, m_foodStamina, m_foodEitr, m_maxDurability = 100;
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public ItemType m_itemType;
            public StatusEffect m_consumeStatusEffect;
            public bool m_questItem, m_teleportable = true, m_useDurability, m_canBeReparied;
        }
    }
}

/// <summary>8 by 4 slots; items stack up to their max stack size, and nothing is added unless all of it fits.</summary>
public sealed class Inventory
{
    private const int Slots = 8 * 4;
    private readonly List<ItemDrop.ItemData> m_inventory = new();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name) => m_inventory.Where(i => Named(i, name)).Sum(i => i.m_stack);

    public bool AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        // Stacks are matched only by drop prefab name, whereas the game's inventory also compares
        // quality and world level before it stacks.
        var stacks = m_inventory.Where(i => Named(i, item.m_dropPrefab?.name) && i.m_stack < max).ToList();
        if ((Slots - m_inventory.Count) * max + stacks.Sum(i => max - i.m_stack) < item.m_stack) return false;
        int left = item.m_stack;
        foreach (var stack in stacks)
        {
            int moved = Math.Min(left, max - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        for (; left > 0; left -= max)
        {
            var part = item.Clone();
            part.m_stack = Math.Min(left, max);
            m_inventory.Add(part);
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => Named(i, name)).ToList())
        {
            int taken = Math.Min(amount, item.m_stack);
            RemoveItem(item, taken);
            amount -= taken;
        }
    }

    /// <summary>
    /// Items are found by their drop prefab's name, whereas the game's name-based counting and
    /// removal compare the shared item name.
    /// </summary>
    private static bool Named(ItemDrop.ItemData item, string name) => item.m_dropPrefab && item.m_dropPrefab.name == name;
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<StatusEffect> m_StatusEffects = new();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s.NameHash() == nameHash);
}

/// <summary>The prefabs of the world that are not items: stations, pieces and effects.</summary>
public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

public sealed class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public sealed class Piece : MonoBehaviour
{
    [Serializable]
    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public sealed class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public EffectList m_repairItemDoneEffects = new();
}

[Serializable]
public sealed class EffectList
{
    [Serializable]
    public sealed class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) =>
        m_effectPrefabs.Where(e => e.m_prefab).Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

public sealed class Fermenter : MonoBehaviour
{
    [Serializable]
    public sealed class ItemConversion
    {
        public ItemDrop m_from, m_to;
        public int m_producedItems = 4;
    }

    public List<ItemConversion> m_conversion = new();

    /// <summary>Takes one item that converts here and gives its produce; the stand-in doesn't wait for it to ferment.</summary>
    public bool Ferment(Inventory inventory)
    {
        foreach (var conversion in m_conversion)
        {
            var item = inventory.GetAllItems().Find(i => i.m_dropPrefab && i.m_dropPrefab.name == conversion.m_from.name);
            if (item != null && inventory.RemoveItem(item, 1)) return inventory.AddItem(conversion.m_to.gameObject, conversion.m_producedItems);
        }
        return false;
    }
}
