/*
 * Registers a utility item cloned from the game's Demister prefab, copying its equip status effect
 * and icons, and adds a workbench recipe that consumes one Wisplight and three Root. A Harmony
 * postfix on Player.GetMaxCarryWeight adds a configured carry bonus while that item sits in the
 * player's utility slot. Register throws if the Demister or Root prefab cannot be found, so it
 * must run once those prefabs are loadable.
 */
using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    internal static class RootboundWisp
    {
        internal const string PrefabName = "RootboundWisp";
        private const string DemisterPrefab = "Demister";

        /// <summary>
        /// Reads Humanoid's non-public m_utilityItem field, which IsEquipped checks against this
        /// item's prefab name.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilityItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");

        internal static void Register()
        {
            var source = RootboundContent.FindPrefab(DemisterPrefab);
            var sourceItem = source ? source.GetComponent<ItemDrop>() : null;
            // Without the source ItemDrop there is no status effect or icon to copy, so
            // registration stops here.
            if (sourceItem == null)
                throw new InvalidOperationException("The live Wisplight prefab 'Demister' is missing.");

            var custom = new CustomItem(PrefabName, source.name);
            var target = custom.ItemDrop.m_itemData.m_shared;
            var sourceData = sourceItem.m_itemData.m_shared;
            target.m_name = "$item_rootbound_wisp";
            target.m_description = "$item_rootbound_wisp_desc";
            target.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            // Quality and stack size of 1 make the wisp a single, non-upgradable item.
            target.m_maxQuality = 1;
            target.m_maxStackSize = 1;
            // The copied equip status effect carries the mist clearing, while the carry bonus
            // comes only from the postfix below.
            target.m_equipStatusEffect = sourceData.m_equipStatusEffect;
            target.m_icons = sourceData.m_icons;

            ItemManager.Instance.AddItem(custom);
            AddRecipe(custom.ItemDrop, sourceItem);
            RootboundWitchPlugin.Log.LogInfo("Rootbound Wisp cloned from the live Wisplight: mist-clearing preserved, +150 carry weight supplied independently.");
        }

        /// <summary>
        /// A null player counts as not equipped; otherwise RootboundState.HasPrefab decides whether
        /// the utility item comes from this prefab.
        /// </summary>
        internal static bool IsEquipped(Player player) =>
            player != null && RootboundState.HasPrefab(UtilityItem(player), PrefabName);

        private static void AddRecipe(ItemDrop result, ItemDrop wisplight)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_RootboundWisp";
            recipe.m_item = result;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_minStationLevel = 1;

            var bench = RootboundContent.FindPrefab("piece_workbench");
            recipe.m_craftingStation = bench ? bench.GetComponent<CraftingStation>() : null;
            // The workbench both crafts and repairs the item; if the bench prefab is missing, both
            // stay null.
            recipe.m_repairStation = recipe.m_craftingStation;

            var rootPrefab = RootboundContent.FindPrefab("Root");
            var root = rootPrefab ? rootPrefab.GetComponent<ItemDrop>() : null;
            if (root == null)
                throw new InvalidOperationException("Rootbound Wisp material is absent: Root.");

            recipe.m_resources = new Piece.Requirement[]
            {
                new Piece.Requirement { m_resItem = wisplight, m_amount = 1, m_recover = true },
                new Piece.Requirement { m_resItem = root, m_amount = 3, m_recover = true }
            };

            // The recipe already holds live prefab components, so Jotunn's reference fixing is
            // turned off; a false return is treated as fatal.
            if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, fixReference: false, fixRequirementReferences: false)))
                throw new InvalidOperationException("Jotunn rejected Recipe_RootboundWisp");
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
    internal static class RootboundWispCarryPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Negative settings are clamped to zero: a setting of -50 adds nothing, and 150 adds
            // 150 on top of the computed maximum.
            if (RootboundWitchPlugin.EnableRootboundWisp.Value && RootboundWisp.IsEquipped(__instance))
                __result += Mathf.Max(0f, RootboundWitchPlugin.RootboundWispCarryWeight.Value);
        }
    }
}
