/*
 * Creates a shoulder item cloned from the Lox Cape that keeps only the cape's equip status effect,
 * and registers a four-tier workbench recipe for it. Register clears the clone's armour, movement
 * penalty, set bonus and attach override, and removes renderers under its attach points. It then
 * adds the item and the recipe. Each recipe row comes from AddTier, which resolves the prefab and
 * passes the per-quality amount to TieredRecipeCosts. A missing prefab or a rejected recipe throws
 * InvalidOperationException, which stops registration.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

/// <summary>Optional shoulder reward with the Lox Cape's frost protection and no cape mesh.</summary>
internal static class RootboundOvergrowthCape
{
    internal static void Register()
    {
        // Require throws early if the Lox Cape is absent, before Jotunn clones it.
        var cape = Require("CapeLox");
        var item = new Jotunn.Entities.CustomItem("RootboundOvergrowth", "CapeLox");
        var actual = item.ItemDrop.m_itemData.m_shared;
        var donor = cape.GetComponent<ItemDrop>().m_itemData.m_shared;
        actual.m_name = "$item_rootbound_overgrowth";
        actual.m_description = "$item_rootbound_overgrowth_desc";
        actual.m_maxQuality = 4;
        actual.m_itemType = ItemDrop.ItemData.ItemType.Shoulder;
        actual.m_attachOverride = ItemDrop.ItemData.ItemType.None;
        // Shares the donor's status effect reference rather than building a new one.
        actual.m_equipStatusEffect = donor.m_equipStatusEffect;
        actual.m_armor = 0f;
        actual.m_armorPerLevel = 0f;
        actual.m_movementModifier = 0f;
        // Clearing the set name, size and effect keeps the clone out of any armour set the donor
        // belonged to.
        actual.m_setName = string.Empty;
        actual.m_setSize = 0;
        actual.m_setStatusEffect = null;
        // Geometry is stripped on the prefab before registration, so every spawned copy lacks it.
        RemoveDonorCapeGeometry(item.ItemPrefab);

        Jotunn.Managers.ItemManager.Instance.AddItem(item);
        AddRecipe(item.ItemDrop);
        RootboundWitchPlugin.Log.LogInfo(
            "Rootbound Overgrowth registered as an optional shoulder-slot crown with Lox-cape " +
            "frost protection and no cloth cape mesh.");
    }

    private static void RemoveDonorCapeGeometry(GameObject item)
    {
        // Matches children whose names start with "attach" in any letter case, excluding the root.
        // Everything under them loses its Renderer and MeshFilter components, while transforms and
        // other components stay.
        var attachmentPoints = item.GetComponentsInChildren<Transform>(true)
            .Where(transform => transform != item.transform
                                && transform.name.StartsWith("attach",
                                    System.StringComparison.OrdinalIgnoreCase))
            .ToArray();
        foreach (var attachment in attachmentPoints)
        {
            foreach (var renderer in attachment.GetComponentsInChildren<Renderer>(true))
                Object.DestroyImmediate(renderer);
            foreach (var filter in attachment.GetComponentsInChildren<MeshFilter>(true))
                Object.DestroyImmediate(filter);
        }
    }

    private static void AddRecipe(ItemDrop result)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_RootboundOvergrowth";
        recipe.m_item = result;
        recipe.m_amount = 1;
        recipe.m_enabled = true;
        recipe.m_craftingStation = Require("piece_workbench").GetComponent<CraftingStation>();
        // Repairs use the same workbench.
        recipe.m_repairStation = recipe.m_craftingStation;
        recipe.m_minStationLevel = 1;
        var rows = new List<Piece.Requirement>();
        AddTier(rows, 1, "Entrails", 12);
        AddTier(rows, 1, "TrophyDraugr", 1);
        AddTier(rows, 1, "AncientSeed", 3);
        AddTier(rows, 1, "FineWood", 10);
        AddTier(rows, 2, "Carapace", 8);
        AddTier(rows, 2, "Softtissue", 6);
        AddTier(rows, 2, "Eitr", 4);
        AddTier(rows, 3, "AskHide", 6);
        AddTier(rows, 3, "CelestialFeather", 4);
        AddTier(rows, 3, "CharredBone", 8);
        // Several spellings are tried in order and the first prefab found is used; for example, if
        // only Moosehide exists, it is chosen.
        AddTier(rows, 4, FirstExisting("FrostCore", "Frostcore"), 3);
        AddTier(rows, 4, FirstExisting("Frostwood", "FrostWood", "Timberwood"), 12);
        AddTier(rows, 4, FirstExisting("MooseHide", "Moosehide"), 4);
        recipe.m_resources = rows.ToArray();
        if (!Jotunn.Managers.ItemManager.Instance.AddRecipe(
                new Jotunn.Entities.CustomRecipe(recipe, fixReference: false, fixRequirementReferences: false)))
        {
            throw new System.InvalidOperationException(
                "Jotunn rejected " + recipe.name);
        }
    }

    private static void AddTier(
        List<Piece.Requirement> requirements,
        int quality,
        string prefabName,
        int amount)
    {
        var drop = Require(prefabName).GetComponent<ItemDrop>();
        if (drop == null)
            throw new System.InvalidOperationException(
                "Rootbound Overgrowth recipe item has no ItemDrop: " + prefabName);
        // The base amount is 1 only for tier-1 rows and 0 otherwise, with no per-level amount; the
        // real count is passed to TieredRecipeCosts along with the quality.
        var requirement = new Piece.Requirement
        {
            m_resItem = drop,
            m_amount = quality == 1 ? 1 : 0,
            m_amountPerLevel = 0,
            m_recover = true,
            m_upgraderResource = false
        };
        requirements.Add(requirement);
        TieredRecipeCosts.Register(requirement, quality, amount);
    }

    private static string FirstExisting(params string[] candidates)
    {
        var match = candidates.FirstOrDefault(candidate =>
            (bool)RootboundContent.FindPrefab(candidate));
        return match
               ?? throw new System.InvalidOperationException(
                   "Rootbound Overgrowth upgrade material is missing: " +
                   string.Join("|", candidates));
    }

    private static GameObject Require(string name)
    {
        var prefab = RootboundContent.FindPrefab(name);
        if (!prefab)
            throw new System.InvalidOperationException(
                "Rootbound Overgrowth requires live prefab: " + name);
        // The ! only satisfies the nullable checker, since the check above already threw on null.
        return prefab!;
    }
}
