/*
 * Two Harmony patches on Tameable that change only creatures carrying
 * RootboundAbominationOwnership or RootboundGjallOwnership; every other creature keeps its vanilla
 * behaviour. The Interact prefix handles non-alt use itself: it tames the creature if needed and
 * turns away players whose ID is not the recorded owner. When this client owns the network object,
 * it writes the rider into the ZDO and starts doodad control and attachment directly. Otherwise it
 * fits the seat and hands the use to the saddle. The hover postfix replaces the hover text with
 * the creature name, a mount prompt and a rename prompt.
 */
using HarmonyLib;
using UnityEngine;

namespace BELROLIA.RootboundWitch
{
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    internal static class RootboundLivingYokeBodyInteractPatch
    {
        /// <summary>
        /// Returning true runs vanilla Interact. Returning false skips it and uses __result. Alt
        /// use always goes to vanilla, which matches the rename prompt shown on hover.
        /// </summary>
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            RootboundAbominationOwnership abomination = __instance != null
                ? __instance.GetComponent<RootboundAbominationOwnership>()
                : null;
            RootboundGjallOwnership gjall = __instance != null
                ? __instance.GetComponent<RootboundGjallOwnership>()
                : null;
            if ((abomination == null && gjall == null) || alt)
            {
                return true;
            }

            Sadle saddle = __instance.m_saddle;
            if (saddle == null)
            {
                return true;
            }

            Character creature = __instance.GetComponent<Character>();
            // An untamed body is tamed through MonsterAI before any mounting is attempted.
            if (creature != null && !creature.IsTamed())
            {
                MonsterAI monsterAi = __instance.GetComponent<MonsterAI>();
                if (monsterAi != null)
                {
                    monsterAi.MakeTame();
                }
            }

            ZNetView nview = __instance.GetComponent<ZNetView>();
            Player player = user as Player;
            // When both components are present, the abomination owner is used. Gjall is known to
            // be non-null here because of the earlier check.
            long ownerId = abomination != null
                ? abomination.OwnerId()
                : gjall.OwnerId();
            // Hold presses and non-player users skip the owner check. The rejection message
            // appears only on the rejected player's own client.
            if (!hold && player != null && ownerId != player.GetPlayerID())
            {
                if (player == Player.m_localPlayer)
                {
                    RootboundState.Show(abomination != null
                        ? "$msg_rootbound_yoke_reject"
                        : "$msg_rootbound_aerostat_yoke_reject");
                }

                __result = false;
                return false;
            }

            // Only the ZDO owner records the rider in s_user and attaches the player directly,
            // without calling Sadle.Interact.
            if (!hold && player != null && nview != null && nview.IsValid() && nview.IsOwner())
            {
                nview.GetZDO().Set(ZDOVars.s_user, player.GetZDOID().UserID);
                RootboundRiderSeatFit seatFit = saddle.m_attachPoint != null
                    ? saddle.m_attachPoint.GetComponent<RootboundRiderSeatFit>()
                    : null;
                if (seatFit != null)
                {
                    seatFit.Fit(player);
                }

                player.StartDoodadControl(saddle);
                if (saddle.m_attachPoint != null)
                {
                    player.AttachStart(
                        saddle.m_attachPoint,
                        creature.gameObject,
                        hideWeapons: false,
                        isBed: false,
                        onShip: false,
                        attachAnimation: saddle.m_attachAnimation,
                        detachOffset: saddle.m_detachOffset);
                }

                RootboundWitchPlugin.Log.LogInfo(abomination != null
                    ? "Living Yoke accepted local Charter bearer and began mounted control."
                    : "Aerostat Yoke accepted its summoner and began flight control.");
                __result = true;
                return false;
            }

            // On a client that does not own the object, the seat is fitted locally before the
            // saddle handles the request.
            if (!hold && player != null
                && saddle.m_attachPoint != null)
            {
                RootboundRiderSeatFit seatFit = saddle.m_attachPoint.GetComponent<RootboundRiderSeatFit>();
                if (seatFit != null)
                {
                    seatFit.Fit(player);
                }
            }

            // Alt is passed as false because alt use already returned to vanilla above.
            __result = saddle.Interact(user, hold, alt: false);
            return false;
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    internal static class RootboundLivingYokeBodyHoverPatch
    {
        /// <summary>
        /// Overwrites the vanilla hover text completely instead of adding to it.
        /// </summary>
        private static void Postfix(Tameable __instance, ref string __result)
        {
            RootboundAbominationOwnership abomination = __instance != null
                ? __instance.GetComponent<RootboundAbominationOwnership>()
                : null;
            RootboundGjallOwnership gjall = __instance != null
                ? __instance.GetComponent<RootboundGjallOwnership>()
                : null;
            if ((abomination == null && gjall == null)
                || __instance.m_saddle == null)
            {
                return;
            }

            string mount = Localization.instance.Localize(
                "[<color=yellow><b>$KEY_Use</b></color>] "
                + (abomination != null
                    ? "$piece_rootbound_living_yoke"
                    : "$piece_rootbound_aerostat_yoke"));
            // Non-classic gamepad input shows AltKeys as the modifier; every other case shows
            // AltPlace.
            string actionKey = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                ? "$KEY_AltKeys + $KEY_Use"
                : "$KEY_AltPlace + $KEY_Use";
            string customize = Localization.instance.Localize(
                "[<color=yellow><b>" + actionKey + "</b></color>] $hud_rename");
            __result = __instance.GetHoverName() + "\n" + mount + "\n" + customize;
        }
    }
}
