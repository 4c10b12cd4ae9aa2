/*
 * Harmony patches that add tier-two perks and set restrictions to game methods. Nearby qualifying
 * players raise comfort; a full set at quality 2 or more removes Wet; Rootbound pieces add max
 * eitr and regen. While a full set is worn and restrictions are on, animal food and metal
 * equipment are refused. A separate consume path lets the zero-food shortcake be eaten.
 */
using HarmonyLib;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    internal static class RootboundTierTwoHabitat
    {
        /// <summary>
        /// The local player is rated by their own lowest armour quality, and other players by the
        /// tier replicated through network state. Comparing squared distances avoids a square root.
        /// A negative radius clamps to 0 and matches only the exact position.
        /// </summary>
        internal static bool HasEmitterNear(Vector3 position)
        {
            float range = Mathf.Max(0f, RootboundWitchPlugin.SharedStaminaRadius.Value);
            float rangeSq = range * range;
            var players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player == null || player.IsDead())
                {
                    continue;
                }
                int tier = player == Player.m_localPlayer ? RootboundState.MinimumQuality(player) : RootboundNetworkState.GetSupportTier(player);
                if (tier >= 2 && (player.transform.position - position).sqrMagnitude <= rangeSq)
                {
                    return true;
                }
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel), typeof(bool), typeof(Vector3))]
    internal static class RootboundComfortAuraPatch
    {
        /// <summary>
        /// Adds the configured bonus, with negatives treated as 0, once no matter how many
        /// qualifying players are near.
        /// </summary>
        private static void Postfix(Vector3 position, ref int __result)
        {
            if (RootboundTierTwoHabitat.HasEmitterNear(position))
            {
                __result += Mathf.Max(0, RootboundWitchPlugin.SharedComfortBonus.Value);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
    internal static class RootboundWetImmunityPatch
    {
        private static readonly int WetEffect = AccessTools.StaticFieldRefAccess<int>(typeof(SEMan), "s_statusEffectWet");

        /// <summary>
        /// As a postfix it runs after the game's environment update, so Wet applied during that
        /// update is removed in the same call.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (RootboundState.IsFullSet(__instance)
                && RootboundState.MinimumQuality(__instance) >= 2)
            {
                __instance.GetSEMan().RemoveStatusEffect(WetEffect, true);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetMaxEitr))]
    internal static class RootboundMaxEitrPatch
    {
        /// <summary>
        /// Only calls with flashBar true receive the bonus. Calls with false set the unmodified
        /// value.
        /// </summary>
        private static void Prefix(Player __instance, ref float eitr, bool flashBar)
        {
            if (flashBar)
            {
                eitr += RootboundState.StaticEitr(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentEitrRegenModifier))]
    internal static class RootboundEitrRegenPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Additive, so Rootbound regen stacks with whatever the game computed for other gear.
            __result += RootboundState.EitrRegenModifier(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.CanConsumeItem))]
    internal static class RootboundFoodPatch
    {
        /// <summary>
        /// Can only turn an allowed item into a refused one, never the reverse. For non-player
        /// humanoids the cast gives null, IsFullSet is false and nothing changes.
        /// </summary>
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            Player player = __instance as Player;
            if (__result && RootboundWitchPlugin.EnableRestrictions.Value
                && RootboundState.IsFullSet(player)
                && RootboundState.IsAnimalFood(item))
            {
                __result = false;
                if (player == Player.m_localPlayer)
                {
                    RootboundState.Show("$msg_rootbound_reject_meat");
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    internal static class RootboundZeroHealthShortcakePatch
    {
        /// <summary>
        /// Only a shortcake with no food value takes this path; everything else runs the original
        /// method. The path checks consumability, eats the item, removes one from the inventory and
        /// returns that removal's result, skipping the original.
        /// </summary>
        private static bool Prefix(Player __instance, Inventory __0, ItemDrop.ItemData __1, bool __2, ref bool __result)
        {
            if (!RootboundState.HasPrefab(__1, "RootboundShortcake")
                || __1?.m_shared == null
                || __1.m_shared.m_food > 0f)
            {
                return true;
            }

            if (__instance == null || __0 == null || !__instance.CanConsumeItem(__1, __2) || !__instance.EatFood(__1))
            {
                __result = false;
                return false;
            }

            __result = __0.RemoveOneItem(__1);
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class RootboundEquipPatch
    {
        /// <summary>
        /// Returning false skips the game's equip code entirely, and the message is shown only to
        /// the local player.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            Player player = __instance as Player;
            if (RootboundWitchPlugin.EnableRestrictions.Value
                && RootboundState.IsFullSet(player)
                && RootboundState.IsMetalEquipment(item))
            {
                __result = false;
                if (player == Player.m_localPlayer)
                {
                    RootboundState.Show("$msg_rootbound_reject_metal");
                }
                return false;
            }
            return true;
        }
    }
}
