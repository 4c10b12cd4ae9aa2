// Stand-in for Valheim's Inventory (plain list of items with stacking and removal, no grid).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    /// <summary>
    /// Name, background and size are ignored, so there is no slot limit and AddItem always returns
    /// true; Valheim keeps a w-by-h grid, and its AddItem returns false when the item doesn't fit.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool AddItem(ItemDrop.ItemData item)
    {
        var stack = m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality
            && i.m_shared.m_maxStackSize > 1 && i.m_stack + item.m_stack <= i.m_shared.m_maxStackSize);
        if (stack != null) stack.m_stack += item.m_stack;
        else m_inventory.Add(item);
        return true;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = null;
        for (; amount > 0; amount -= item.m_stack)
        {
            item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
            AddItem(item);
        }
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) item.m_stack--;
        else m_inventory.Remove(item);
        return true;
    }

    public int CountItems(string name, int quality = -1) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) return;
        }
    }

    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
}
