// Stand-in for Valheim's ObjectDB: items, recipes and status effects (vanilla placeholders from vanilla-prefabs.txt, plus what mods add).
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        VanillaPrefabs.Load();
        m_items.AddRange(VanillaPrefabs.Items);
        m_recipes.AddRange(VanillaPrefabs.Recipes);
        m_StatusEffects.AddRange(VanillaPrefabs.StatusEffects);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
            if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        // A missed or destroyed entry rebuilds the whole table before the second lookup; Valheim's
        // lookup returns null on a miss without rebuilding.
        if (!m_itemByHash.TryGetValue(hash, out var item) || !item) UpdateRegisters();
        return m_itemByHash.TryGetValue(hash, out item) && item ? item : null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.Find(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se && se.NameHash() == nameHash);
}
