// Stand-in for the game's items: a dozen item prefabs, the 8 x 4 inventory and items left on the ground.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability;
        public GameObject m_dropPrefab;

        /// <summary>A copy that shares the prefab's common data, as every item of a kind does.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
    }

    public class SharedData
    {
        public string m_name;
        public int m_maxStackSize = 1;
        public bool m_useDurability;
        public float m_maxDurability;
        public float m_durabilityPerLevel;
        public ItemType m_itemType = ItemType.Material;
        public Skills.SkillType m_skillType = Skills.SkillType.Unarmed;
        public HitData.DamageTypes m_damages;
    }

    public enum ItemType { Material, OneHandedWeapon, Chest }

    /// <summary>Leaves a stack on the ground, where anyone can see it; the game says so in its log.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // No prefab is instantiated here: an empty object takes the prefab's name and a copy of
        // the data, while the game spawns the item's prefab into the world.
        GameObject go = new GameObject(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
        go.transform.position = position;
        go.transform.rotation = rotation;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        System.Console.WriteLine($"{amount} {go.name} dropped on the ground at {position}.");
        return drop;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (string m in new[] { "Wood", "Stone", "Resin", "Flint", "CopperOre", "TinOre", "IronScrap" }) Add(m, 50);
        foreach (string m in new[] { "Copper", "Tin", "Bronze", "Iron" }) Add(m, 30);
        Add("SwordBronze", 1, ItemDrop.ItemType.OneHandedWeapon, 100f, 50f).m_damages = new HitData.DamageTypes { m_slash = 35f };
        Add("ArmorBronzeChest", 1, ItemDrop.ItemType.Chest, 1000f, 200f);
    }

    private ItemDrop.SharedData Add(string name, int maxStack, ItemDrop.ItemType type = ItemDrop.ItemType.Material, float durability = 0f, float perLevel = 0f)
    {
        GameObject prefab = new GameObject(name);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        ItemDrop.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_maxStackSize = maxStack;
        shared.m_itemType = type;
        shared.m_useDurability = durability > 0f;
        shared.m_maxDurability = durability;
        shared.m_durabilityPerLevel = perLevel;
        if (type == ItemDrop.ItemType.OneHandedWeapon) shared.m_skillType = Skills.SkillType.Swords;
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_durability = durability;
        m_items.Add(prefab);
        return shared;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class Inventory
{
    private const int Width = 8, Height = 4;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Fills the stacks of the same item and quality, then empty slots; null, and nothing added, when it doesn't all fit.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool silent)
    {
        // The variant, crafter ID, crafter name, pickedUp and silent arguments are ignored here,
        // while the game records the variant and the crafter on the item it adds.
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null || stack < 1) return null;
        ItemDrop.ItemData template = prefab.GetComponent<ItemDrop>().m_itemData;
        int max = Math.Max(1, template.m_shared.m_maxStackSize);
        List<ItemDrop.ItemData> same = m_inventory.Where(i => i.m_shared == template.m_shared && i.m_quality == quality).ToList();
        // Slots are only counted here and items have no grid position, while the game places each
        // item at a position in its grid.
        int room = same.Sum(i => max - i.m_stack) + (Width * Height - m_inventory.Count) * max;
        if (room < stack) return null;
        ItemDrop.ItemData last = null;
        foreach (ItemDrop.ItemData item in same.Where(i => i.m_stack < max))
        {
            int n = Math.Min(stack, max - item.m_stack);
            item.m_stack += n;
            stack -= n;
            last = item;
            if (stack == 0) return last;
        }
        while (stack > 0)
        {
            last = template.Clone();
            last.m_quality = quality;
            last.m_stack = Math.Min(stack, max);
            last.m_durability = last.GetMaxDurability();
            m_inventory.Add(last);
            stack -= last.m_stack;
        }
        return last;
    }

    /// <summary>Counted by the item's shared name, whatever its quality.</summary>
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0) return;
            int n = Math.Min(amount, item.m_stack);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }

    internal void RemoveAll() => m_inventory.Clear();
}
