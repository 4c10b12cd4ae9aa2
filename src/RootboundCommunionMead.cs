/*
 * Registers a cauldron mead cloned from MeadTamer, with its consume effect and food values
 * cleared, and makes drinking it tame the nearest untamed creature within 20 m. The ConsumeItem
 * prefix picks the target before consumption and blocks use with a message when none is found. The
 * postfix tames that stored target only when the call reports success. Taming claims ZDO ownership
 * first and calls Tameable's private Tame through reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

/// <summary>Cauldron mead that tames the nearest untamed creature within range.</summary>
internal static class RootboundCommunionMead
{
    private const float TamingRadius = 20f;
    /// <summary>
    /// Resolved once by reflection; if it is not found, Tame does nothing.
    /// </summary>
    private static readonly MethodInfo TameMethod = AccessTools.Method(typeof(Tameable), "Tame");

    /// <summary>
    /// Throws when a required prefab or ingredient is missing or when Jotunn rejects the recipe.
    /// The recipe needs a level 5 cauldron and yields one mead, and its ingredients are marked as
    /// recoverable.
    /// </summary>
    internal static void Register()
    {
        GameObject source = Require("MeadTamer");
        var item = new CustomItem("RootboundCommunionMead", source.name);
        ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_name = "$item_rootbound_communion_mead";
        shared.m_description = "$item_rootbound_communion_mead_desc";
        shared.m_consumeStatusEffect = null;
        shared.m_food = 0f; shared.m_foodStamina = 0f; shared.m_foodEitr = 0f;
        shared.m_maxStackSize = 10;
        ItemManager.Instance.AddItem(item);

        GameObject cauldron = Require("piece_cauldron");
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_RootboundCommunionMead";
        recipe.m_item = item.ItemDrop;
        recipe.m_amount = 1;
        recipe.m_enabled = true;
        recipe.m_craftingStation = cauldron.GetComponent<CraftingStation>();
        recipe.m_repairStation = recipe.m_craftingStation;
        recipe.m_minStationLevel = 5;
        recipe.m_requireOnlyOneIngredient = false;
        recipe.m_qualityResultAmountMultiplier = 1f;
        recipe.m_resources = [
            Requirement("Lingonberry", 10),
            Requirement("KaleSeeds", 5),
            Requirement("Sap", 20),
        ];
        if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false)))
            throw new InvalidOperationException($"Jotunn rejected {recipe.name}");
    }

    internal static bool IsMead(ItemDrop.ItemData item) => RootboundState.HasPrefab(item, "RootboundCommunionMead");

    /// <summary>
    /// Returns null for a null player or when nothing qualifies. Candidates are filtered by true
    /// distance up to 20 m and then ranked by squared distance, which gives the same order without
    /// square roots.
    /// </summary>
    internal static Tameable FindNearestUntamed(Player player)
    {
        if (player == null) return null;
        Vector3 origin = player.transform.position;
        // Only living non-player characters with a Tameable component are ranked by distance.
        return Character.GetAllCharacters()
            .FindAll(character => character != null && character != player && !character.IsDead())
            .ConvertAll(character => character.GetComponent<Tameable>())
            .FindAll(tameable => tameable != null && !tameable.IsTamed() &&
                Vector3.Distance(origin, tameable.transform.position) <= TamingRadius)
            .OrderBy(tameable => (tameable.transform.position - origin).sqrMagnitude)
            .FirstOrDefault();
    }

    internal static void Tame(Player player, Tameable target)
    {
        if (player == null || target == null || TameMethod == null) return;
        var view = target.GetComponent<ZNetView>();
        // Ownership is claimed first, when the view is valid and not already owned here, so the
        // tame runs on the ZDO owner.
        if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
        TameMethod.Invoke(target, null);
    }

    private static Piece.Requirement Requirement(string prefabName, int amount)
    {
        GameObject item = Require(prefabName);
        ItemDrop drop = item.GetComponent<ItemDrop>();
        if (drop == null)
            throw new InvalidOperationException($"Communion-mead ingredient has no ItemDrop: {prefabName}");
        return new Piece.Requirement { m_resItem = drop, m_amount = amount, m_amountPerLevel = 0, m_recover = true };
    }

    private static GameObject Require(string prefabName)
    {
        GameObject prefab = RootboundContent.FindPrefab(prefabName);
        if (!prefab) throw new InvalidOperationException($"Required live prefab is missing: {prefabName}");
        return prefab;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
internal static class RootboundCommunionMeadConsumePatch
{
    /// <summary>
    /// Other items pass through untouched. The chosen target is passed to the postfix through
    /// __state. With no target, the original is skipped and the result is set to false, so the
    /// original never runs to consume the mead.
    /// </summary>
    private static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result, ref Tameable __state)
    {
        if (!RootboundCommunionMead.IsMead(item)) return true;
        __state = RootboundCommunionMead.FindNearestUntamed(__instance);
        if (__state != null) return true;
        __instance.Message(MessageHud.MessageType.Center, "$msg_rootbound_communion_no_target");
        __result = false;
        return false;
    }
    /// <summary>
    /// The target was chosen before consumption, so it is tamed only if the original reported
    /// success.
    /// </summary>
    private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result, Tameable __state)
    {
        if (__result && RootboundCommunionMead.IsMead(item) && __state != null)
            RootboundCommunionMead.Tame(__instance, __state);
    }
}
