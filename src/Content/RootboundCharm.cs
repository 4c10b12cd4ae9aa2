/*
 * Clones the live Jormundling trinket into a new RootboundCharm item, then gives it its own name,
 * description, single-quality non-stacking trinket settings and an equip status effect. Register
 * drives the whole path: FindJormundling finds the source prefab, CreateEffect builds and
 * registers the stat effect using the source's first icon, and AddRecipe builds a workbench recipe
 * whose ingredients come from Requirement. The item is added to Jotunn's ItemManager before its
 * recipe is added. A missing source prefab or ingredient, or a recipe Jotunn rejects, throws
 * InvalidOperationException.
 */
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

internal static class RootboundCharm
{
    /// <summary>
    /// Set once by Register. The same instance is attached to the item as its equip effect.
    /// </summary>
    private static StatusEffect _effect;

    internal static void Register()
    {
        GameObject jormundling = FindJormundling();
        // Stops before building the CustomItem, because the new item is built from this prefab's
        // name.
        if (!jormundling)
        {
            throw new System.InvalidOperationException("The live Jormundling item ($item_trinketflametaleitr) was not found.");
        }
        CustomItem item = new("RootboundCharm", jormundling.name);
        ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
        // Uses the first icon if the item has one and null otherwise. The icon is read before any
        // shared fields are rewritten.
        _effect = CreateEffect(shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null);
        shared.m_name = "$item_rootbound_charm";
        shared.m_description = "$item_rootbound_charm_desc";
        shared.m_itemType = ItemDrop.ItemData.ItemType.Trinket;
        // Quality 1 and stack size 1 make each charm a single, non-upgradable trinket.
        shared.m_maxQuality = 1;
        shared.m_maxStackSize = 1;
        shared.m_equipStatusEffect = _effect;
        ItemManager.Instance.AddItem(item);
        AddRecipe(item.ItemDrop);
    }

    private static StatusEffect CreateEffect(Sprite icon)
    {
        SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = "SE_RootboundCharm";
        effect.m_name = "$se_rootbound_charm";
        effect.m_tooltip = "$se_rootbound_charm_tooltip";
        effect.m_icon = icon;
        effect.m_hidden = false;
        effect.m_effectsOnlyOnPlayer = true;
        effect.m_skillLevel = Skills.SkillType.ElementalMagic;
        // Both skill modifiers are read from config only once, when the effect is created. Later
        // config changes do not reach this instance.
        effect.m_skillLevelModifier = RootboundWitchPlugin.CharmElementalMagic.Value;
        effect.m_skillLevel2 = Skills.SkillType.BloodMagic;
        effect.m_skillLevelModifier2 = RootboundWitchPlugin.CharmBloodMagic.Value;
        // Caps maximum fall speed at 5 and pairs it with a fall damage modifier of -1.
        effect.m_maxMaxFallSpeed = 5f;
        effect.m_fallDamageModifier = -1f;
        // fixReference is false because the effect is built directly in code and has no mock
        // references to resolve.
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, fixReference: false));
        return effect;
    }

    private static GameObject FindJormundling()
    {
        if (ObjectDB.instance != null)
        {
            // First looks in ObjectDB for an item whose shared name token matches. This works
            // whatever the prefab's internal name is, and the step is skipped while ObjectDB does
            // not exist yet.
            GameObject exact = ObjectDB.instance.m_items.FirstOrDefault(prefab => prefab && prefab.GetComponent<ItemDrop>() is { m_itemData.m_shared.m_name: "$item_trinketflametaleitr" });
            if (exact)
            {
                return exact;
            }
        }
        // Falls back to trying candidate prefab names in order and returns the first that Unity
        // treats as alive. Returns null if none is found, which makes Register throw.
        return new[] { "TrinketFlametalEitr", "trinketflametaleitr", "Jormundling" }
            .Select(RootboundContent.FindPrefab)
            .FirstOrDefault(prefab => prefab);
    }

    private static void AddRecipe(ItemDrop result)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_RootboundCharm";
        recipe.m_item = result;
        recipe.m_amount = 1;
        recipe.m_enabled = true;
        recipe.m_minStationLevel = 1;
        GameObject workbench = RootboundContent.FindPrefab("piece_workbench");
        // A level-1 workbench is required. If the workbench prefab is not found, the station stays
        // null.
        recipe.m_craftingStation = workbench ? workbench.GetComponent<CraftingStation>() : null;
        // Each ingredient is resolved right away, and Requirement throws on the first one it
        // cannot find.
        recipe.m_resources = new[]
        {
            Requirement("Entrails", 10), Requirement("TrophyDraugr", 1),
            Requirement("AncientSeed", 3), Requirement("FineWood", 8)
        };
        // References are not fixed up because the result and the ingredients are already live
        // ItemDrops. A false return from Jotunn is turned into an exception.
        if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, fixReference: false, fixRequirementReferences: false)))
        {
            throw new System.InvalidOperationException("Jotunn rejected Recipe_RootboundCharm");
        }
    }

    private static Piece.Requirement Requirement(string prefabName, int amount)
    {
        GameObject prefab = RootboundContent.FindPrefab(prefabName);
        ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (item == null)
        {
            throw new System.InvalidOperationException("Rootbound Charm material is absent: " + prefabName);
        }
        // m_recover is true, so the materials are marked as recoverable.
        return new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true };
    }
}
