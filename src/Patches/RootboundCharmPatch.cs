/*
 * Patches Player.ActivateGuardianPower so that, while the charm is equipped, the cooldown an
 * activation starts is replaced by the configured seconds, clamped to zero or more. The prefix
 * saves the cooldown from before the call. The postfix acts only when that cooldown went from zero
 * or less to above zero, which means a power actually started.
 */
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

[HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
internal static class RootboundCharmGuardianCooldownPatch
{
    private static void Prefix(Player __instance, out float __state)
    {
        __state = __instance.m_guardianPowerCooldown;
    }

    private static void Postfix(Player __instance, float __state)
    {
        if (__state <= 0f && __instance.m_guardianPowerCooldown > 0f
            && RootboundState.IsCharmEquipped(__instance))
        {
            __instance.m_guardianPowerCooldown = Mathf.Max(
                0f,
                RootboundWitchPlugin.CharmPowerCooldownSeconds.Value);
        }
    }
}
